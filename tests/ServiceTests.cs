/*
 * Runs the WCF service in-process and checks its operations end to end. xUnit builds a new
 * ServiceTests for each test, so the constructor opens a fresh ServiceHost through OnStart and
 * Dispose closes it through OnStop after every test. Channel finds the host's endpoint by URI
 * scheme and opens a client channel with that endpoint's binding and address, so most calls go
 * over http or net.tcp. StoreCollection and CompareTo are called directly on the service classes
 * instead.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using WfcVfpWsTcp;
using Xunit;

namespace WfcVfpWsTcp.Tests
{
    // Starts and stops the service as mono-service does, through OnStart and OnStop
    public class TestHost : HostServiceVfp
    {
        public void RunOnStart()
        {
            OnStart(new string[0]);
        }

        public void RunOnStop()
        {
            OnStop();
        }
    }

    // The rows of stubs/vfp.sql: orders 1 and 2 in January 2026, order 3 on 2026-02-03, order 4 in March
    public class ServiceTests : IDisposable
    {
        TestHost host = new TestHost();

        public ServiceTests()
        {
            host.RunOnStart();
        }

        public void Dispose()
        {
            host.RunOnStop();
        }

        /// <summary>
        /// Returns a channel to the first endpoint whose URI scheme matches, or null when none
        /// does, and the calling test then fails with a NullReferenceException.
        /// </summary>
        IService1 Channel(string scheme)
        {
            foreach (ServiceEndpoint endpoint in host.serviceHost.Description.Endpoints)
            {
                if (endpoint.Address.Uri.Scheme == scheme)
                {
                    return new ChannelFactory<IService1>(endpoint.Binding, endpoint.Address).CreateChannel();
                }
            }
            return null;
        }

        [Fact]
        public void OnStartOpensTheHostAndOnStopClosesIt()
        {
            // Kept in a local because OnStop sets serviceHost to null, as the last assertion
            // checks.
            ServiceHost opened = host.serviceHost;
            Assert.Equal(CommunicationState.Opened, opened.State);
            // Dispose still runs RunOnStop after this test, so OnStop is called a second time on a
            // host that is already stopped.
            host.RunOnStop();
            Assert.Equal(CommunicationState.Closed, opened.State);
            Assert.Null(host.serviceHost);
        }

        [Fact]
        public void MyOperation1NamesTheCallerOverHttp()
        {
            string retValue;
            string answer = Channel("http").MyOperation1(out retValue, "Anna");
            // The pattern accepts any non-space address and any numeric port for the caller.
            Assert.Matches(@"^Hello Anna! Your IP address is \S+ and your port is \d+$", answer);
            Assert.Equal("From service-error:Anna", retValue);
        }

        [Fact]
        public void StoreDataTableReturnsTheProcedureRows()
        {
            string retError;
            // The January range matches orders 1 and 2, so Rows[1] is order 2; orderid comes back
            // as a decimal, hence 2m.
            DataTable dt = Channel("net.tcp").StoreDataTable(out retError, "getorders", "2026-01-01", "2026-01-31");
            Assert.Equal("", retError);
            Assert.Equal("Order", dt.TableName);
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(2m, dt.Rows[1]["orderid"]);
            Assert.Equal("W02", dt.Rows[1]["wareid"]);
            Assert.Equal(new DateTime(2026, 1, 20), dt.Rows[1]["orderdate"]);
        }

        [Fact]
        public void StoreDataSetReturnsTheRowsAsXmlWithSchema()
        {
            string retError;
            // Starting at 2026-01-15, the range skips order 1 (January 5) and takes orders 2, 3
            // and 4, so Rows[2] is order 4.
            byte[] xml = Channel("net.tcp").StoreDataSet(out retError, "getorders", "2026-01-15", "2026-03-31");
            DataSet ds = new DataSet();
            ds.ReadXml(new MemoryStream(xml));
            Assert.Equal("", retError);
            Assert.Equal(3, ds.Tables["Order"].Rows.Count);
            // ReadXml can type orderid as decimal only if the bytes carry the schema; an inferred
            // schema would read every column as a string.
            Assert.Equal(typeof(decimal), ds.Tables["Order"].Columns["orderid"].DataType);
            Assert.Equal(4m, ds.Tables["Order"].Rows[2]["orderid"]);
        }

        [Fact]
        public void StoreFileAndStoreHitReturnTheFileAndDeleteIt()
        {
            string retError;
            string expected = "1,W01,INV,2026-01-05 00:00:00\n2,W02,ORD,2026-01-20 00:00:00\n";
            byte[] file = Channel("net.tcp").StoreFile(out retError, "orderfile", "2026-01-01", "2026-01-31");
            Assert.Equal("", retError);
            Assert.Equal(expected, Encoding.UTF8.GetString(file));
            // February holds only order 3; the last argument is an empty string.
            byte[] hit = Channel("net.tcp").StoreHit(out retError, "orderfile", "2026-02-01", "2026-02-28", "");
            Assert.Equal("", retError);
            Assert.Equal("3,W01,INV,2026-02-03 00:00:00\n", Encoding.UTF8.GetString(hit));
            // Both calls must remove the files they wrote into the configured filePath folder, or
            // this folder would not be empty.
            Assert.Empty(Directory.GetFiles(ConfigurationManager.AppSettings["filePath"]));
        }

        [Fact]
        public void StoreCollectionReturnsTheOrders()
        {
            string retError;
            // The range from 2026-01-10 to 2026-02-10 matches orders 2 and 3, so orders[1] is
            // order 3.
            OrderListCollection orders = new service1().StoreCollection(out retError, "getorders", "2026-01-10", "2026-02-10");
            Assert.Equal("", retError);
            Assert.Equal(2, orders.Count);
            Assert.Equal(3m, orders[1].Orderid);
            Assert.Equal("INV", orders[1].Doctype);
            Assert.Equal("W01", orders[1].Wareid);
            Assert.Equal(new DateTime(2026, 2, 3), orders[1].Orderdate);
        }

        [Fact]
        public void AFailedOrRefusedCallAnswersItsErrorAndTheNextCallStillWorks()
        {
            string retError;
            IService1 channel = Channel("net.tcp");
            // An unparsable date gives a null table and an error that names the bad value and ends
            // with the service's fixed message.
            Assert.Null(channel.StoreDataTable(out retError, "getorders", "notadate", "2026-01-31"));
            Assert.Contains("notadate", retError);
            Assert.EndsWith("Can not load dataTable", retError);
            // A procedure that is not allowed is refused with a message naming it, and no table is
            // returned.
            Assert.Null(channel.StoreDataTable(out retError, "concat", "2026-", "01"));
            Assert.Equal("concat is not an allowed procedure.", retError);
            // The same channel still answers after both errors, because they came back in retError
            // rather than as exceptions.
            Assert.Equal(2, channel.StoreDataTable(out retError, "getorders", "2026-01-01", "2026-01-31").Rows.Count);
        }

        [Fact]
        public void OrdersCompareToRefusesAnotherType()
        {
            // CompareTo accepts only another Orders, so a string argument throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new Orders().CompareTo("order"));
        }
    }
}
