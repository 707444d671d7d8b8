/*
 * Exercises the database path through a Loopback connection with a MemoryDataset registered under
 * one name. Tests use RemoteTable's sync, async and callback enumerations and record writes, or
 * send raw DB messages through SendRaw. Assertions then check the shared MemoryDataset directly.
 * They cover the "schema" pseudo-database, errors for unknown names, and records too large for a
 * 64 KiB message. Records are compared by their Data bytes throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.PrxCom;
using Xunit;
using Record = Proxy.Mono.Utility.PrxCom.Record;

namespace MsgServer.Tests
{
    [Collection("ServerMgr")]
    public class TableTests
    {
        /// <summary>
        /// The same name registers the dataset and is sent in raw dataset-selection messages.
        /// </summary>
        const string DATASET = "memory";

        /// <summary>
        /// The defaults keep ConnectAsync's own settings; the V2 test passes 3 for both values.
        /// </summary>
        static async Task<(Loopback, MemoryDataset)> ConnectWithDataset(int protocolVersionForV2Headers = int.MaxValue, int requestedVersion = 1)
        {
            var loopback = await Loopback.ConnectAsync(protocolVersionForV2Headers, requestedVersion);
            var dataset = new MemoryDataset();
            // The factory ignores the table and reply target and hands back the one dataset
            // instance, so tests can read what the server stored.
            loopback.Db.RegisterDataset(DATASET, (table, replyTarget) => dataset, MemoryDataset.Schema);
            return (loopback, dataset);
        }

        static RemoteTable Table(Loopback loopback, string database = DATASET, string table = "")
        {
            var remote = new RemoteTable(loopback.Client);
            remote.SetDataset(database, table);
            return remote;
        }

        [Fact]
        public async Task SetRecordStoresAndSetGetRecordReturnsTheStoredRecord()
        {
            var (loopback, dataset) = await ConnectWithDataset();
            using (loopback)
            {
                // The dataset ignores flags, so DS_CREATE simply stores the row.
                Assert.Equal(0, await Loopback.Within(Table(loopback).SetRecordAsync(Const.DS_CREATE, MemoryDataset.Row("a", "1"))));
                Assert.Equal(MemoryDataset.Row("a", "1").Data, dataset.Records.Single().Data);

                // Key "a" already exists, so the update replaces that record and the count stays
                // at one.
                Record got = await Loopback.Within(Table(loopback).SetGetRecordAsync(Const.DS_UPDATE, MemoryDataset.Row("a", "2")));
                Assert.Equal(MemoryDataset.Row("a", "2").Data, got.Data);
                Assert.Single(dataset.Records);
            }
        }

        [Fact]
        public async Task EnumerationsReturnEveryRecord()
        {
            var (loopback, dataset) = await ConnectWithDataset();
            using (loopback)
            {
                dataset.Records.Add(MemoryDataset.Row("a", "abc"));
                dataset.Records.Add(MemoryDataset.Row("b", "def"));
                // Records are listed in insertion order, and the enumerations return them in that
                // same order.
                var expected = dataset.Records.Select(r => r.Data).ToArray();

                RecordSet all = await Loopback.Within(Table(loopback).EnumerateAsync());
                Assert.Equal(expected, all.Select(r => r.Data));

                var table = Table(loopback);
                // Enumerate blocks and returns through an out parameter, so it runs on the thread
                // pool. The same table object is then reused for later calls.
                Assert.Equal(0, await Loopback.Within(Task.Run(() => table.Enumerate(out all))));
                Assert.Equal(expected, all.Select(r => r.Data));

                var template = MemoryDataset.Row("a", "");
                // The template travels to the dataset, which stores it but still yields both
                // records.
                Assert.Equal(0, await Loopback.Within(Task.Run(() => table.EnumerateEx(template, out all))));
                Assert.Equal(expected, all.Select(r => r.Data));
                Assert.Equal(template.Data, dataset.Template.Data);

                // The two values "abc" and "def" stream into a five-byte buffer, which fills up as
                // "abcde".
                var buffer = new byte[5];
                await Loopback.Within(Table(loopback).EnumerateWithCallbackAsync(new GlobalDataHandler(ref buffer)));
                Assert.Equal("abcde", Encoding.UTF8.GetString(buffer));

                var stream = new MemoryStream();
                var streamed = new StreamDataHandler(stream);
                // The stream handler receives all six bytes and counts two rows, with a last
                // result of 0.
                await Loopback.Within(table.EnumerateWithCallbackAsync(streamed));
                Assert.Equal("abcdef", Encoding.UTF8.GetString(stream.ToArray()));
                Assert.Equal(2, streamed.GetNumRows());
                Assert.Equal(0, streamed.GetLastResult());

                // the callback ends with its enumeration
                Assert.Equal(expected, (await Loopback.Within(table.EnumerateAsync())).Select(r => r.Data));

                // Writing to a disposed stream fails. The enumeration still completes, and the
                // failure shows only in GetLastResult.
                var closed = new MemoryStream();
                closed.Dispose();
                var failing = new StreamDataHandler(closed);
                await Loopback.Within(Table(loopback).EnumerateWithCallbackAsync(failing));
                Assert.True(HRESULT.FAILED(failing.GetLastResult()));
            }
        }

        [Fact]
        public async Task SchemaListsTheFieldsOfARegisteredDataset()
        {
            var (loopback, _) = await ConnectWithDataset();
            using (loopback)
            {
                // Asking the "schema" database for the dataset's name lists one record per field,
                // with the name in field 0 and the id in field 2.
                RecordSet fields = await Loopback.Within(Table(loopback, "schema", DATASET).EnumerateAsync());
                Assert.Equal(new[] { "value", "key" }, fields.Select(f => f.GetField(0, out string name) ? name : null));
                Assert.True(fields[1].GetField(2, out uint key));
                Assert.Equal(1u, key);

                var unknownDataset = Table(loopback, "nosuch");
                await Loopback.Within(unknownDataset.EnumerateAsync());
                // Unknown names do not make the awaited task throw; the code appears in Result.
                Assert.Equal(unchecked((int)0x8A0F0101), unknownDataset.Result);

                var unknownSchema = Table(loopback, "schema", "nosuch");
                await Loopback.Within(unknownSchema.EnumerateAsync());
                Assert.Equal(unchecked((int)0x8A0F0103), unknownSchema.Result);
            }
        }

        /// <summary>
        /// Obtains a message id bound to a Replies target, then sends the flags and the dataset
        /// name with id 0. The request follows with that id, so its rows and result come back to
        /// the Replies target. Flags and dataset are sent first because they select the context for
        /// the request.
        /// </summary>
        static async Task<(int Result, List<Record> Rows)> SendRaw(MessageServer peer, uint request, Record record, uint flags = 0)
        {
            var replies = new Replies();
            (int result, uint id) = await peer.RequestMessageIDAsync(replies);
            Assert.Equal(0, result);
            Assert.Equal(0, await peer.RequestAsync(new Message(0, Const.MSG_DB_FLAGS, BitConverter.GetBytes(flags))));
            Assert.Equal(0, await peer.RequestAsync(new Message(0, Const.MSG_DB_DATASET, Encoding.UTF8.GetBytes(DATASET))));
            Assert.Equal(0, await peer.RequestAsync(new Message(id, request, record.Data)));
            return (await Loopback.Within(replies.Result.Task), replies.Rows);
        }

        [Fact]
        public async Task GetDeleteAndNotificationRequestsReachTheDataset()
        {
            var (loopback, dataset) = await ConnectWithDataset();
            using (loopback)
            {
                dataset.Records.Add(MemoryDataset.Row("a", "1"));
                dataset.Records.Add(MemoryDataset.Row("b", "2"));

                // selecting a dataset or flags answers success where the request has an id
                Assert.Equal(0, (await SendRaw(loopback.Client, Const.MSG_DB_DATASET, new Record(Encoding.UTF8.GetBytes(DATASET)))).Result);
                // The flags record carries a zero value.
                Assert.Equal(0, (await SendRaw(loopback.Client, Const.MSG_DB_FLAGS, new Record(BitConverter.GetBytes(0u)))).Result);

                // Only the key matters for the lookup, so an empty value finds the stored "b" row.
                var get = await SendRaw(loopback.Client, Const.MSG_DB_GET, MemoryDataset.Row("b", ""));
                Assert.Equal(0, get.Result);
                Assert.Equal(MemoryDataset.Row("b", "2").Data, get.Rows.Single().Data);
                // The dataset's E_FAIL for the missing key "c" arrives as the request's result.
                Assert.Equal(HRESULT.E_FAIL, (await SendRaw(loopback.Client, Const.MSG_DB_GET, MemoryDataset.Row("c", ""))).Result);

                Assert.Equal(0, (await SendRaw(loopback.Client, Const.MSG_DB_DELETE, MemoryDataset.Row("a", ""))).Result);
                // The deep-delete flag is sent, but the dataset removes the same single record
                // either way.
                Assert.Equal(0, (await SendRaw(loopback.Client, Const.MSG_DB_DELETEEX, MemoryDataset.Row("b", ""), Const.DS_DELETE_DEEP)).Result);
                Assert.Empty(dataset.Records);

                var notification = new Record();
                // The bit flags 6 reach EnableNotification unchanged, as the next assertion
                // checks.
                notification.AddField((uint)DbServer.NotificationSchemaID.SCHEMA_NOTIFICATION_BITFLAGS, 6u);
                notification.AddField((uint)DbServer.NotificationSchemaID.SCHEMA_NOTIFICATION_KEY, "a");
                Assert.Equal(0, (await SendRaw(loopback.Client, Const.MSG_DB_NOTIFICATION, notification, Const.DS_ENABLED)).Result);
                Assert.Equal(6u, dataset.NotificationBitFlags);
                // A plain row without the notification fields is answered with an error code
                // instead of reaching the dataset.
                Assert.Equal(unchecked((int)0x8A0F0205), (await SendRaw(loopback.Client, Const.MSG_DB_NOTIFICATION, MemoryDataset.Row("a", ""))).Result);
            }
        }

        [Fact]
        public async Task V2HeadersCarryARecordOver64KiB()
        {
            // Both sides get 3 so the connection uses V2 headers.
            var (loopback, dataset) = await ConnectWithDataset(protocolVersionForV2Headers: 3, requestedVersion: 3);
            using (loopback)
            {
                // Two 40000-character fields make the record over 80,000 bytes, above 65,536.
                // Field 2 is not in the schema, but the dataset keeps the whole record.
                var big = MemoryDataset.Row("big", new string('x', 40000));
                big.AddField(2, new string('y', 40000));
                Assert.Equal(0, await Loopback.Within(Table(loopback).SetRecordAsync(Const.DS_CREATE, big)));
                RecordSet all = await Loopback.Within(Table(loopback).EnumerateAsync());
                // Enumeration must return the large record byte for byte.
                Assert.Equal(big.Data, all.Single().Data);
            }
        }
    }
}
