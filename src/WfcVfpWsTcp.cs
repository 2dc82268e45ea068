/*
 * Runs a Windows service that hosts a WCF service whose operations call stored procedures through
 * an OLE DB connection and return the results as a DataTable, XML bytes, file contents or a list
 * of Orders. Main hands HostServiceVfp to the service control manager, and OnStart opens a
 * ServiceHost for service1. Every service1 call forwards to one shared VfpServerCon. Each
 * VfpServerCon method first calls OpenCon, which checks the procedure name against the
 * comma-separated "procedures" setting, reopens the connection and probes it, and reports failure
 * only through Merror, so callers must test Merror before running the returned command. Errors
 * reach the client through the out parameter, and ProjectInstaller registers the service to start
 * automatically.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Collections;
using System.Data.OleDb;
using System.Data.SqlTypes;
using System.Configuration.Install;
using System.Runtime.Serialization;
using System.IO;
using System.ComponentModel;



namespace WfcVfpWsTcp
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static  void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new HostServiceVfp() 
			};
            // ServiceBase.Run blocks until the listed services have stopped, so Main returns only
            // when the service ends.
            ServiceBase.Run(ServicesToRun);
        }
    }

    public class HostServiceVfp : ServiceBase
    {
        /// <summary>
        /// Holds the running host between OnStart and OnStop; null means no host is open.
        /// </summary>
        public ServiceHost serviceHost = null;
        private System.ComponentModel.IContainer components = null;

        public HostServiceVfp()
        {
            // Name the Windows Service

            InitializeComponent();

            // Must match the ServiceName given to the ServiceInstaller in ProjectInstaller, which
            // registers the service under the same name.
            ServiceName = "WcfVfpWsTcp";
            // The service can be started and stopped.
            AutoLog = true;
            // With CanShutdown false, OnShutdown is not called at system shutdown; with CanStop
            // true the control manager calls OnStop.
            CanShutdown = false;
            CanStop = true;
            CanPauseAndContinue = false;
            
             
        }

        protected override void OnStart(string[] args)
        {
            // A host left from an earlier start is closed before a new one replaces it, so its
            // listeners release their endpoints.
            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            // Create a ServiceHost for the service1 type.
            serviceHost = new ServiceHost(typeof(service1));

            // The handler only writes an error entry; nothing here recreates the host after a
            // fault.
            serviceHost.Faulted += new EventHandler(Host_Faulted);

            // Open the ServiceHostBase to create listeners and start 
            // listening for messages.
            serviceHost.Open();
        }

        protected override void OnStop()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
                EventLog.WriteEntry("ServiceHost has been closed.", EventLogEntryType.Information);
                serviceHost = null;
            }
        }

        private void Host_Faulted(object sender, EventArgs e)
        {
            EventLog.WriteEntry("ServiceHost has faulted.", EventLogEntryType.Error);
        }
 
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "WcfVfpWsTcp";
        }
    }

    #region install service
    /// <summary>
    /// RunInstaller(true) lets installutil find this class; it installs the service to run as
    /// LocalSystem with automatic start under the name WcfVfpWsTcp.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller WcfVfpWsTcp;
        private IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Password and Username stay null because the LocalSystem account needs no credentials.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.WcfVfpWsTcp = new System.ServiceProcess.ServiceInstaller();
            // serviceProcessInstaller1
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // WcfVfpWsTcp
            this.WcfVfpWsTcp.Description = "Wcf hosted by Windows service over TCP (vfp)";
            this.WcfVfpWsTcp.ServiceName = "WcfVfpWsTcp";
            this.WcfVfpWsTcp.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

           
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.WcfVfpWsTcp});
        }

    }
     
     
     #endregion
    
  
    


   
     #region service1
     /// <summary>
     /// ServiceKnownType registers Orders because OrderListCollection stores its items as object,
     /// so the serializer must be told which element type to expect. Every operation returns its
     /// error text through an out parameter alongside the result.
     /// </summary>
     [ServiceContract]
     [ServiceKnownType(typeof(Orders))]
     public interface IService1
     {
         [OperationContract]
         String MyOperation1(out string retValue, String myValue);

         [OperationContract]
         byte[] StoreHit(out string retError, string RequestMethod,
             string paramFrom, string paramTo, string param3);

         [OperationContract]
         byte[] StoreFile(out string retError, string RequestMethod,
             string paramFrom, string paramTo);

         [OperationContract]
         byte[] StoreDataSet(out string retError, string RequestMethod,
             string paramFrom, string paramTo);

         [OperationContract]
         DataTable StoreDataTable(out string retError, string RequestMethod,
                     string paramFrom, string paramTo);

         [OperationContract]
         OrderListCollection StoreCollection(out string retError, string RequestMethod,
                string paramFrom, string paramTo);
     }
     

     /// <summary>
     /// InstanceContextMode.Single makes one service1 serve every call, so all clients share the
     /// same VfpServerCon, its connection and its Merror value.
     /// </summary>
     [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                 IncludeExceptionDetailInFaults = true)]// This will get the exception details when something goes wrong
     public class service1 : IService1
     {
         string _filePath = ConfigurationManager.AppSettings["filePath"];
         VfpServerCon VFPSer = new VfpServerCon();


         /// <summary>
         /// Reads the caller's address and port from the RemoteEndpointMessageProperty of the
         /// incoming message; for myValue "x" it returns "Hello x! Your IP address is ..." and sets
         /// retValue to "From service-error:x".
         /// </summary>
         public String MyOperation1(out string retValue, String myValue)
         {
             OperationContext context = OperationContext.Current;
             MessageProperties messageProperties = context.IncomingMessageProperties;
             RemoteEndpointMessageProperty remoteEndpointProperty =
                 messageProperties[RemoteEndpointMessageProperty.Name] as
                 RemoteEndpointMessageProperty;
             retValue = "From service-error:" + myValue;
             return string.Format(
                 "Hello {0}! Your IP address is {1} and your port is {2}", myValue, remoteEndpointProperty.Address,
                       remoteEndpointProperty.Port);
         }

         public DataTable StoreDataTable(out string retError, string MethodName,
                     string paramFrom, string paramTo)
         {
             DataTable dt = VFPSer.StoreDataTable(out retError, MethodName, paramFrom,paramTo);
             // Merror replaces the out value; on success OpenCon left it empty, so the client
             // receives an empty string.
             retError = VFPSer.Merror;
             return dt;
         }


         public byte[] StoreDataSet(out string retError, string MethodName,
             string paramFrom, string paramTo)
         {

             byte[] bstr = VFPSer.StoreDataSet(out retError, MethodName, paramFrom,  paramTo);
             retError = VFPSer.Merror;
             return bstr;
         }

         public byte[] StoreHit(out string retError, string MethodName,
           string paramFrom, string paramTo, string param3)
         {
             // StoreHit takes the same path as StoreFile.
             byte[] bstr = VFPSer.StoreFile(out retError, MethodName, paramFrom,
                         paramTo);
             retError = VFPSer.Merror;
             return bstr;
         }




         public byte[] StoreFile(out string retError, string MethodName,
                     string paramFrom, string paramTo)
         {
             byte[] bfb = VFPSer.StoreFile(out retError, MethodName, paramFrom,
                         paramTo);
             // Copying Merror matters here: when the procedure returns an empty file name,
             // VfpServerCon.StoreFile sets retError to empty but Merror to the message, so the
             // client still receives the message.
             retError = VFPSer.Merror;
             return bfb;
         }


         public OrderListCollection StoreCollection(out string retError, string MethodName,
                    string paramFrom, string paramTo)
         {
             // retError comes straight from VfpServerCon, which sets it on every path; on failure
             // the list may be empty or partly filled.
             OrderListCollection olc = VFPSer.StoreCollection(out retError, MethodName, paramFrom, paramTo);
             return olc;
         }

         string _errorMessage = "";
         public string ErrorMessage
         {
             get { return _errorMessage; }
             set { _errorMessage = value; }
         }


     }
     #endregion
}

#region Orders

/// <summary>
/// DataContract with DataMember on each property makes all four fields travel in WCF messages.
/// </summary>
[Serializable]
[DataContract]
public class Orders : IComparable
{
    #region Declarations

    private decimal _orderid;
    private string _wareid;
    private DateTime _orderdate;
    private string _doctype;

    #endregion

    #region Accessors

    [DataMember]
    public decimal Orderid
    {
        get { return _orderid; }
        set { _orderid = value; }
    }

    [DataMember]
    public string Wareid
    {
        get { return _wareid; }
        set { _wareid = value; }
    }

    [DataMember]
    public string Doctype
    {
        get { return _doctype; }
        set { _doctype = value; }
    }

    [DataMember]
    public DateTime Orderdate
    {
        get { return _orderdate; }
        set { _orderdate = value; }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Defaults are the current local time, empty strings and id 0.
    /// </summary>
    public Orders()
    {
        _orderdate = DateTime.Now;
        _doctype = string.Empty;
        _wareid = string.Empty;
        _orderid = 0;
    }

    public Orders(decimal orderid, DateTime orderdate, string wareid, string doctype)
    {
        _orderdate = orderdate;
        _doctype = doctype;
        _wareid = wareid;
        _orderid = orderid;

    }

    #endregion

    #region Methods
    /// <summary>
    /// Only Orderid takes part in the comparison; for ids 3 and 5 the result is negative. Any other
    /// type, including null, throws ArgumentException.
    /// </summary>
    public int CompareTo(object obj)
    {
        if (obj is Orders)
        {
            Orders temp = (Orders)obj;
            int diffOrderid = this.Orderid.CompareTo(temp.Orderid);
            if (diffOrderid ==0)
            {
                return diffOrderid;
            }
            else
                return _orderid.CompareTo(temp.Orderid);
        }
        else
            throw new ArgumentException("Object provided is of the wrong type");
    }
    #endregion




}
#endregion

#region Orderslist
/// <summary>
/// CollectionDataContract makes WCF send the list as a plain sequence of its items; the indexer
/// casts each item to Orders and throws if InnerList holds anything else.
/// </summary>
[Serializable]
[CollectionDataContract]

public class OrderListCollection : System.Collections.CollectionBase
{
    public void Add(Orders ord)
    {
        InnerList.Add(ord);
    }
    public Orders this[int idx]
    {
        get { return (Orders)InnerList[idx]; }
    }
}
#endregion


#region VFPServerCon
/// <summary>
/// Holds one OleDbConnection built from the connStr setting and reused by every method; each method
/// calls OpenCon, runs the returned command, then closes the connection on success.
/// </summary>
public class VfpServerCon
{
    OleDbConnection conn;
    string conStr = ConfigurationManager.AppSettings["connStr"];
    string filePath = ConfigurationManager.AppSettings["filePath"];
    string procedures = ConfigurationManager.AppSettings["procedures"];

    /// <summary>
    /// Carries the last error; OpenCon resets it to empty at the start of every call, and callers
    /// treat any non-empty value as failure.
    /// </summary>
    string _merror;
    public VfpServerCon()
    {
        conn = new OleDbConnection(conStr);
    }

    public string Merror
    {
        get { return _merror; }
        set { _merror = value; }
    }  

    public string Test(string MethodName, string RequestParameter)
    {
        return MethodName + RequestParameter;
    }

    EventLog Log = null;


    public DataTable StoreDataTable(out string retError, string MethodName,
                string RequestParameter1, string RequestParameter2)
    {
        DataTable dt = new DataTable();
        // A DataTable needs a TableName before WCF can serialize it, so it is named before being
        // returned.
        dt.TableName = "Order";



        OleDbCommand cmd = OpenCon(MethodName, RequestParameter1, RequestParameter2);
        
        // OpenCon signals failure only through Merror, so the command runs only when Merror is
        // empty.
        if (Merror != string.Empty)
        {
            retError = Merror;
            return null;
        }

        OleDbDataReader dr = null;
        try
        {
            dr = cmd.ExecuteReader();

            dt.Load(dr, LoadOption.OverwriteChanges);
        }
        catch (Exception ex)
        {
            _merror = ex.Message + "Can not load dataTable";
            retError = Merror;
            return null;     
        }
       
        // These closing steps run only on success; on an exception the method returns before
        // reaching them.
        dr.Dispose();
        conn.Close();
        retError = "";
        return dt;
    }


    public byte[] StoreDataSet(out string retError, string MethodName,
       string RequestParameter1, string RequestParameter2)
    {
        DataSet ds = new DataSet();
        DataTable dt = new DataTable();
        dt.TableName = "Order";

        ds.Tables.Add(dt);

        OleDbCommand cmd = OpenCon(MethodName, RequestParameter1, RequestParameter2);
        if (Merror != string.Empty)
        {
            retError = Merror;
            return null;
        }


        OleDbDataReader OleReader = null;
        try
        {
            OleReader = cmd.ExecuteReader();

            // Load fills the table already added to the set, so the result holds one table named
            // Order.
            ds.Load(OleReader, LoadOption.OverwriteChanges, ds.Tables[0]);

        }
        catch (Exception ex)
        {
            _merror = ex.Message + "Can not load dataset";
            retError = Merror;
            return null;
        }
      
        OleReader.Dispose();
        conn.Close();

        ds.RemotingFormat = SerializationFormat.Binary;
        MemoryStream outStream = new MemoryStream();
        // WriteSchema puts the schema before the data so the receiver can rebuild the table with
        // its column types from the bytes alone.
        ds.WriteXml(outStream, XmlWriteMode.WriteSchema);
        outStream.Position = 0;
        // After rewinding to the start, the whole stream is copied into a buffer of its exact
        // length.
        byte[] buffer = new byte[outStream.Length];
        outStream.Read(buffer, 0, buffer.Length);
        outStream.Close();
        outStream.Dispose();
      
        retError = "";
        return buffer;
    }
   
    
    /// <summary>
    /// runs the procedure, returns the content of the file it names and deletes that file
    /// </summary>
    /// <param name="retError">Return Error message</param>
    /// <param name="MethodName">Procedure name</param>
    /// <param name="RequestParameter1">First request parameter</param>
    /// <param name="RequestParameter2">Second request parameter</param>
    /// <returns>File content, or the error message as bytes</returns>
    public byte[] StoreFile(out string retError, string MethodName,
       string RequestParameter1, string RequestParameter2)
    {
        OleDbCommand cmd = OpenCon(MethodName, RequestParameter1, RequestParameter2);
        if (Merror != string.Empty)
        {
            retError = Merror;
            return null;
        }


        OleDbDataReader dr = null;
        string filenamestr = "";
        try
        {
            dr = cmd.ExecuteReader();
            // Only the first column of the first row is read; if the procedure returns no row, the
            // indexer throws and the catch returns the error text as bytes.
            dr.Read();
            filenamestr = dr[0].ToString();
            
        }
        catch (Exception e)
        {
            _merror = "From storefile empty string:" + e.Message + "  " + filePath;
            retError = Merror;
            return Encoding.UTF8.GetBytes(Merror);            
        }
        dr.Dispose();
        conn.Close();

        #region Get Unique Filename
        // filePath is joined by plain concatenation, so it must end with a separator: with
        // filePath C:\out\ and name a.txt the file opened is C:\out\a.txt.
        if (filenamestr != string.Empty)
        {
            filenamestr = filePath + filenamestr;
        }
        else
        {
            // The client gets the message as bytes while retError stays empty; service1 then
            // copies Merror into retError.
            _merror = "From storefile empty string:  " + filePath;
            retError = "";
            return Encoding.UTF8.GetBytes(Merror);                 
        }
        
        #endregion

        #region Open aFile
        byte[] bfb = null;
        try
        {
            // The file is read whole and then deleted, so each file can be fetched once; a read or
            // delete error returns the message as bytes.
            FileStream fs = new FileStream(filenamestr, FileMode.Open, FileAccess.Read);
            bfb = new byte[fs.Length];
            fs.Read(bfb, 0, (int)fs.Length);
            fs.Close();

            FileInfo fi = new FileInfo(filenamestr);
            fi.Delete();
        }
        catch (Exception e)
        {
            _merror = "From storefile:" + e.Message + "  " + filenamestr;
            retError = Merror;
            return Encoding.UTF8.GetBytes(Merror);
        }

        #endregion 
        retError = "";
        return bfb;            
    }



   /// <summary>
   /// db open
   /// </summary>
    public OleDbCommand OpenCon(string MethodName, string RequestParameter1, string RequestParameter2)
    {
        // use to read out the data is latin or others
        OleDbCommand readCmd = new OleDbCommand("select * from pgp", conn);           
        
        //cmd for execute 
      
        string callprc = MethodName + "(?,?)";
        // The command text is the procedure name followed by (?,?), bound to two positional
        // parameters; null arguments are sent as empty strings.
        OleDbCommand cmd = new OleDbCommand(callprc, conn);
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.Parameters.AddWithValue("p1", RequestParameter1 ?? string.Empty);
        cmd.Parameters.AddWithValue("p2", RequestParameter2 ?? string.Empty);

        // The command is built before any check, so every path returns it; failure is reported
        // only through _merror.
        Merror = string.Empty;
        // Exact, case-sensitive match against the comma-split procedures setting: with procedures
        // "a,b", "a" passes while "A" or " b" fails.
        if (Array.IndexOf(procedures.Split(','), MethodName) < 0)
        {
            _merror = MethodName + " is not an allowed procedure.";
            return cmd;
        }
        try
        {
            // Closing first lets the open succeed whether or not an earlier call left the
            // connection open.
            conn.Close();
            conn.Open();
        }
        catch (Exception ex)
        {
            _merror = ex.Message + " Can not open conn.";
            return cmd;
            
        }

        #region try to read the data
        try
        {
            // A scalar query checks that the connection can read data before the procedure runs;
            // its result is discarded.
            readCmd.ExecuteScalar();
        }
        catch (Exception e)
        {
            _merror = e.Message + " Can not read " + MethodName + " " + RequestParameter1
                + "  " + conn;
            return cmd;
        }
        readCmd.Dispose();
        #endregion

        return cmd;
    }



    /// <summary>
    /// On any failure the list is returned rather than null, possibly holding the rows read before
    /// the error.
    /// </summary>
    public OrderListCollection StoreCollection(out string retError, string MethodName,
       string RequestParameter1, string RequestParameter2)
    {
        OrderListCollection olc = new OrderListCollection();
        OleDbCommand cmd = OpenCon(MethodName, RequestParameter1, RequestParameter2);
        if (Merror != string.Empty)
        {
            retError = Merror;
            return olc;
        }

        OleDbDataReader dr = null;
        try
        {
            dr = cmd.ExecuteReader();
            Orders od = null;
            while (dr.Read())
            {
                od = new Orders();
                // Column 0 must hold a decimal and orderdate a DateTime; these casts throw for
                // other types or DBNull, which ends the loop through the catch.
                od.Orderid = (decimal)dr[0];
                od.Doctype = dr["doctype"].ToString();
                od.Wareid = dr["wareid"].ToString();
                od.Orderdate = (DateTime)dr["orderdate"];
                olc.Add(od);
            }
        }
        catch (Exception e)
        {
            Merror = e.Message + " Can not execute " + MethodName +
                " " + RequestParameter1 + "  " + conn;
            retError = Merror;
            return olc;
        }
        dr.Dispose();
        conn.Close();
        retError = "";          
        return olc;
    }
}
#endregion
