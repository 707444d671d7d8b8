/*
 * Names RPC function numbers, one enum per interface, of the kind RpcCommand carries in its
 * function field. Every member has an explicit value and the sequences have gaps, e.g. HostRpcFn
 * skips 2 and 5 and ProxyGWRpcFn skips 7. New members therefore need their own explicit numbers
 * rather than relying on implicit increments.
 */
namespace Proxy.Mono.Transport.MsgServer
{ 
	using Proxy.Mono.Transport.PrxNetClient;
	using Proxy.Mono.Transport.PrxNetClient.Asf;
	using Nito.AsyncEx;

	public enum HostRpcFn
	{
		hostFnEnableNotifications = 1,
		hostFnTerminateConnection = 3,
		hostFnCheckCapability = 4,
		hostFnBeginLocalRecording = 6,
		hostFnEndLocalRecording = 7,
		hostFnSetAppName = 8,
		hostFnMarkAsGWSControlConnection = 9,
		hostFnResendHostStatusToGateways = 10,
		hostFnEnableChangeNotifications = 11,
		hostFnTestGatewayConnection = 12,
		hostFnRequestReverseConnect = 13,
		hostFnReEvaluateSecurityModel = 14,
		hostFnPauseScreenCapture = 15,
		hostFnResumeScreenCapture	= 16,
		hostFnQueryResponderSlot = 17,
		hostFnRequestReverseConnectEx = 18,
		hostFnBeginLocalRecordingEx = 19,
		hostFnMarkHostStatusProcessComplete = 20,
		hostFnStopHostInstance = 21,
	}

	public enum ProxyGWRpcFn
	{
		proxygwFnOnIPCData = 1,
		proxygwFnOnCollectionChanged = 2,
		proxygwFnOnSettingsChanged = 3,
		proxygwFnOnHostPropertyChanged = 4,
		proxygwFnExchangeIDs = 5,
		proxygwFnOnClientPropertyChanged = 6,
		proxygwFnOnGroupPropertyChanged	= 8,
		proxygwFnOnDataChanged = 9,
		proxygwFnOnMembershipChanged = 10,
	}

	public enum PrxHARpcFn
	{
		prxhaFnOnSettingsChanged = 1,
		prxhaFnOnStatusChanged = 2,
		prxhaFnExchangeIDs = 3,
		prxhaFnOnDataChanged = 6,
		prxhaFnOnTestGatewayConnectionReport = 7,
		prxhaFnOnHostStatusReportProgress = 8,
		/// <summary>
		/// Stands apart at 101 rather than continuing the 1 to 8 sequence above it.
		/// </summary>
		prxhaGWSFnRequestUpdateStatus = 101,
	}

	public enum ProxyCtlRpcFn
	{
		ctlFnOnDrawHostClipboard = 1,
	}

	public enum ClsRpcFn
	{
		clsFnCaptureLocalClipboard = 1,
		clsFnGetClientClipboard = 2,
		clsFnCanAutoShareClipboard = 3,
	}
}
