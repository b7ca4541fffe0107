// Stands in for NetOffice.Tools / NetOffice.ExcelApi.Tools (the COM add-in base class, its
// attributes and the IDTExtensibility2 calls a host makes) and for the OfficeApi ribbon types.
using System;
using NetOffice.Tools;

namespace NetOffice.Tools
{
    public enum RegistrySaveLocation
    {
        LocalMachine = 0,
        CurrentUser = 1
    }

    public enum ext_ConnectMode
    {
        ext_cm_AfterStartup = 0,
        ext_cm_Startup = 1,
        ext_cm_External = 2,
        ext_cm_CommandLine = 3
    }

    public enum ext_DisconnectMode
    {
        ext_dm_HostShutdown = 0,
        ext_dm_UserClosed = 1
    }

    public delegate void OnConnectionEventHandler(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);

    public delegate void OnDisconnectionEventHandler(ext_DisconnectMode RemoveMode, ref Array custom);

    /// <summary>What the host (Excel) calls on a COM add-in.</summary>
    public interface IDTExtensibility2
    {
        /// <summary>
        /// Excel's IDTExtensibility2 also has OnAddInsUpdate, OnStartupComplete and
        /// OnBeginShutdown; this stub declares only these two calls.
        /// </summary>
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class COMAddinAttribute : Attribute
    {
        public COMAddinAttribute(string name, string description, int loadBehavior)
        {
            Name = name;
            Description = description;
            LoadBehavior = loadBehavior;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public int LoadBehavior { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegistryLocationAttribute : Attribute
    {
        public RegistryLocationAttribute(RegistrySaveLocation value) => Value = value;

        public RegistrySaveLocation Value { get; private set; }
    }
}

namespace NetOffice.ExcelApi.Tools
{
    public class COMAddin : IDTExtensibility2
    {
        public NetOffice.ExcelApi.Application Application { get; private set; }

        public event OnConnectionEventHandler OnConnection;
        public event OnDisconnectionEventHandler OnDisconnection;

        public virtual string GetCustomUI(string RibbonID) => string.Empty;

        void IDTExtensibility2.OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            this.Application = Application as NetOffice.ExcelApi.Application;
            OnConnectionEventHandler handler = OnConnection;
            if (handler != null)
                handler(Application, ConnectMode, AddInInst, ref custom);
        }

        /// <summary>Raises OnDisconnection, then disposes the Application (its OnDispose may cancel).</summary>
        void IDTExtensibility2.OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            OnDisconnectionEventHandler handler = OnDisconnection;
            if (handler != null)
                handler(RemoveMode, ref custom);
            if (Application != null)
                Application.Dispose();
        }
    }
}

namespace NetOffice.OfficeApi
{
    public interface IRibbonUI
    {
        /// <summary>
        /// Office's IRibbonUI also offers InvalidateControl, InvalidateControlMso, ActivateTabMso
        /// and ActivateTabQ, which this stub leaves out.
        /// </summary>
        void Invalidate();
        void ActivateTab(string ControlID);
    }

    public interface IRibbonControl
    {
        /// <summary>
        /// Office's IRibbonControl also has Context and Tag; here only Id is declared.
        /// </summary>
        string Id { get; }
    }

    /// <summary>Has no members: the add-in's late-bound GetImageMso call fails, as it catches.</summary>
    public class CommandBars : COMObject
    {
        internal CommandBars(COMObject parent) : base(parent, parent)
        {
        }
    }
}
