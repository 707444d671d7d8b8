/*
 * Converts certificate and certificate-error objects to and from Records keyed by the
 * CertErrorSchemaID field numbers, and compares two certificate errors. The Get methods build a
 * record from an object, and the Set methods copy fields from a record back onto an existing
 * object. The error variants wrap the certificate variants and add the error code and action.
 */
namespace Proxy.Mono.Transport.MsgServer
{
	using Proxy.Mono.Transport.PrxNetClient;
	using Proxy.Mono.Transport.PrxNetClient.Asf;
	using Proxy.Mono.Utility;
	using Proxy.Mono.Utility.FormattedData.Taco;
	using Proxy.Mono.Utility.PrxCom;
	using System;
	using System.Globalization;
	using System.Linq;

	/// <summary>
	/// Values are the field numbers used as Record field IDs by the methods below.
	/// </summary>
	public enum CertErrorSchemaID
	{
		CERTERROR_ENCODING = 18,
		CERTERROR_DATA = 19,
		CERTERROR_THUMB = 20,
		CERTERROR_NAME = 21,
		CERTERROR_ERRORCODE = 22,
		CERTERROR_ACTION = 23,
		CERTERROR_NOTBEFORE = 24,
		CERTERROR_NOTAFTER = 25
	};

	public class Utility
	{
		public static void GetCertificateInfo(ProxyEncodedCert cert, out Record record)
		{
			record = null;
			if (cert != null)
			{
				record = new Record();

				record.AddField((uint)CertErrorSchemaID.CERTERROR_ENCODING, cert.Encoding);
				record.AddField((uint)CertErrorSchemaID.CERTERROR_NAME, cert.Name);
				// Dates travel as invariant-culture text, so the Parse calls in SetCertificateInfo
				// read the same format regardless of locale.
				record.AddField((uint)CertErrorSchemaID.CERTERROR_NOTBEFORE, cert.NotBefore.ToString(CultureInfo.InvariantCulture));
				record.AddField((uint)CertErrorSchemaID.CERTERROR_NOTAFTER, cert.NotAfter.ToString(CultureInfo.InvariantCulture));
				record.AddField((uint)CertErrorSchemaID.CERTERROR_DATA, cert.Data);
				record.AddField((uint)CertErrorSchemaID.CERTERROR_THUMB, cert.Thumbprint);
			}
		}

		public static void GetCertErrorInfo(ProxyCertError certerror, out Record record)
		{
			record = null;
			if (certerror != null)
			{
				Utility.GetCertificateInfo(certerror.Cert, out record);
				// A cert error without a certificate still gets a record, holding only the error
				// code and action.
				if (record == null)
				{
					record = new Record();
				}
				record.AddField((uint)CertErrorSchemaID.CERTERROR_ERRORCODE, certerror.Error);
				record.AddField((uint)CertErrorSchemaID.CERTERROR_ACTION, (int)certerror.Action);
			}
		}

		public static void SetCertificateInfo(ProxyEncodedCert cert, Record record)
		{
			if (cert != null)
			{
				uint inNum;

				// Each property is overwritten only when its field is present, so a partial record
				// leaves the other properties as they were.
				if(record.GetField((uint)CertErrorSchemaID.CERTERROR_ENCODING, out inNum))
				{
					cert.Encoding = inNum;
				}
				string inStr;
				if(record.GetField((uint)CertErrorSchemaID.CERTERROR_NAME, out inStr))
				{
					cert.Name = inStr;
				}
				if(record.GetField((uint)CertErrorSchemaID.CERTERROR_NOTBEFORE, out inStr))
				{
					cert.NotBefore = DateTime.Parse(inStr, CultureInfo.InvariantCulture);
				}
				if(record.GetField((uint)CertErrorSchemaID.CERTERROR_NOTAFTER, out inStr))
				{
					cert.NotAfter = DateTime.Parse(inStr, CultureInfo.InvariantCulture);
				}
				byte[] inData;
				if(record.GetField((uint)CertErrorSchemaID.CERTERROR_DATA, out inData))
				{
					cert.Data = inData;
				}
				if(record.GetField((uint)CertErrorSchemaID.CERTERROR_THUMB, out inData))
				{
					cert.Thumbprint = inData;
				}
			}
		}
		public static void SetCertErrorInfo(ProxyCertError certerror, Record record)
		{
			if (certerror != null)
			{
				Utility.SetCertificateInfo(certerror.Cert, record);

				uint inNum;
				if(record.GetField((uint)CertErrorSchemaID.CERTERROR_ERRORCODE, out inNum))
				{
					certerror.Error = (int)inNum;
				}
				if(record.GetField((uint)CertErrorSchemaID.CERTERROR_ACTION, out inNum))
				{
					certerror.Action = (CertErrorAction)inNum;
				}
			}
		}

		public static bool IsEquivalentCertError(ProxyCertError pOne, ProxyCertError pTwo)
		{
			if(pOne != null && pTwo == null) return false; 
			if(pOne == null && pTwo != null) return false; 
			// Two nulls count as equal, and exactly one null counts as different.
			if(pOne == null && pTwo == null) return true;

			if(pOne.Error != pTwo.Error) return false;

			if(pOne.Action != pTwo.Action) return false;

			if(pOne.Cert != null && pTwo.Cert == null) return false; 
			if(pOne.Cert == null && pTwo.Cert != null) return false; 
			// Certificates are compared by thumbprint bytes only; name, dates, encoding and data
			// are not checked, e.g. two errors with the same code, action and thumbprint are
			// equivalent.
			if(pOne.Cert == null && pTwo.Cert == null) return true;
		
			return pOne.Cert.Thumbprint.SequenceEqual(pTwo.Cert.Thumbprint);
		}
	}
}
