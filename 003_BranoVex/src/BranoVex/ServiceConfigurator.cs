using System;
using System.Runtime.InteropServices;

namespace BranoVex
{
    /// <summary>
    /// This class provides the method to change the service account.
    /// </summary>
    public class ServiceConfigurator
    {
        /// <summary>
        /// Used with ChangeServiceConfig for fields that should stay unchanged.
        /// </summary>
        private const int SERVICE_NO_CHANGE = unchecked((int)(0xffff));

        /*
          Enum and structs for services
        */
        private enum SCManagerAccess : int
        {
            // GENERIC_ALL=0x10000000;
            GENERIC_ALL = 0x10000000
        }

        /// <summary>
        /// Field order and types mirror the native QUERY_SERVICE_CONFIG, because PtrToStructure
        /// copies it by layout. The string fields are pointers into the same buffer.
        /// </summary>
        private struct QueryServiceConfigStruct
        {
            // Struct for calling QueryServiceConfig API.
            public int serviceType;
            public int startType;
            public int errorControl;
            public IntPtr binaryPathName;
            public IntPtr loadOrderGroup;
            public int tagID;
            public IntPtr dependencies;
            public IntPtr startName;
            public IntPtr displayName;
        }

        private enum ServiceAccess : int
        {
            QUERY_CONFIG = 0x0001,
            CHANGE_CONFIG = 0x0002
        }

        /*
         DLLImport for GetLastError returns the value of DWORD
         */
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern int GetLastError();


        /*
           DLLImport for OpenSCManager
        */
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenSCManager(
               [MarshalAs(UnmanagedType.LPTStr)]string machineName,
               [MarshalAs(UnmanagedType.LPTStr)]string databaseName,
               Int32 desiredAccess);

        /*
           DLLImport for OpenService
        */
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenService(
               IntPtr scManager,
               [MarshalAs(UnmanagedType.LPTStr)]string serviceName,
               Int32 desiredAccess);

        /*
           DLLImport for ChangeServiceConfig
           Return Value is Boolean (BOOL)
        */
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int ChangeServiceConfig(
               IntPtr service,
               Int32 serviceType,
               Int32 startType,
               Int32 errorControl,
               [MarshalAs(UnmanagedType.LPTStr)]string binaryPathName,
               [MarshalAs(UnmanagedType.LPTStr)]string loadOrderGroup,
               IntPtr tagID,
               [MarshalAs(UnmanagedType.LPTStr)]string dependencies,
               [MarshalAs(UnmanagedType.LPTStr)]string startName,
               [MarshalAs(UnmanagedType.LPTStr)]string password,
               [MarshalAs(UnmanagedType.LPTStr)]string displayName
           );

        /*
          DLLImport for QueryServiceConfig
          Return value is Boolean too!!
         */
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int QueryServiceConfig(
               IntPtr service,
               IntPtr queryServiceConfig,
               Int32 bufferSize,
               ref Int32 bytesNeeded);

        /*
          DLLImport for CloseServiceHandle
         */
        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Managed copy of the service configuration whose strings stay valid after the native
        /// buffer is freed.
        /// </summary>
        public struct ServiceInfo
        {
            public int serviceType;
            public int startType;
            public int errorControl;
            public string binaryPathName;
            public string loadOrderGroup;
            public int tagID;
            public string dependencies;
            public string startName;
            public string displayName;
        }
        /// <summary>
        /// Return the properties of the service.
        /// </summary>
        /// <param name="ServiceName">Name of the service whose info is required</param>
        /// <returns></returns>
        public static ServiceInfo GetServiceInfo(string ServiceName)
        {
            if (ServiceName.Equals(""))
                throw new System.NullReferenceException("ServiceName must contain a valid service name.");

            // GENERIC_ALL on the service control manager requires administrative rights. "." is
            // the local machine.
            IntPtr scmHandle = OpenSCManager(".", null, (int)SCManagerAccess.GENERIC_ALL);
            if (scmHandle == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception();
            IntPtr serviceHandle = OpenService(scmHandle, ServiceName, (int)ServiceAccess.QUERY_CONFIG);

            if (serviceHandle == IntPtr.Zero)
            {
                // The error code is read before CloseServiceHandle can overwrite it.
                int lastErr = Marshal.GetLastWin32Error();
                CloseServiceHandle(scmHandle);
                throw new System.NullReferenceException(string.Format("Last Error: {0}", lastErr));
            }
            int bytesNeeded = 5;
            QueryServiceConfigStruct queryServiceConfigStruct = default(QueryServiceConfigStruct);
            IntPtr queryConfigStructPtr = Marshal.AllocCoTaskMem(0);
            try
            {
                // Check for the required size of memory
                if (QueryServiceConfig(serviceHandle, queryConfigStructPtr, 0, ref bytesNeeded) == 0 && bytesNeeded == 0)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                // allocate the memory using the bytesNeeded, return only if the call succeeds
                queryConfigStructPtr = Marshal.ReAllocCoTaskMem(queryConfigStructPtr, bytesNeeded);
                // The second call fills the buffer, whose string pointers are valid only until the
                // FreeCoTaskMem in finally, so every string is copied out below.
                if (QueryServiceConfig(serviceHandle, queryConfigStructPtr, bytesNeeded, ref bytesNeeded) == 0)
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                queryServiceConfigStruct.binaryPathName = IntPtr.Zero;
                queryServiceConfigStruct.dependencies = IntPtr.Zero;
                queryServiceConfigStruct.displayName = IntPtr.Zero;
                queryServiceConfigStruct.loadOrderGroup = IntPtr.Zero;
                queryServiceConfigStruct.startName = IntPtr.Zero;
                queryServiceConfigStruct = (QueryServiceConfigStruct)Marshal.PtrToStructure(queryConfigStructPtr, typeof(QueryServiceConfigStruct));

                ServiceInfo serviceInfo = default(ServiceInfo);
                serviceInfo.binaryPathName = Marshal.PtrToStringAuto(queryServiceConfigStruct.binaryPathName);
                // the dependencies are a double-null-terminated list: read every name, keeping the \0 after each
                int dependenciesLength = 0;
                // For example "A\0B\0\0" gives a length of 4 and the string "A\0B\0". The
                // marshaller's own terminator restores the final \0 when the string is passed to
                // ChangeServiceConfig.
                while (queryServiceConfigStruct.dependencies != IntPtr.Zero && Marshal.ReadInt16(queryServiceConfigStruct.dependencies, dependenciesLength * 2) != 0)
                    dependenciesLength += Marshal.PtrToStringUni(queryServiceConfigStruct.dependencies + dependenciesLength * 2).Length + 1;
                // An empty list (first character \0) yields an empty string, and a null pointer
                // yields null.
                serviceInfo.dependencies = dependenciesLength == 0 ? Marshal.PtrToStringAuto(queryServiceConfigStruct.dependencies) : Marshal.PtrToStringUni(queryServiceConfigStruct.dependencies, dependenciesLength);
                serviceInfo.displayName = Marshal.PtrToStringAuto(queryServiceConfigStruct.displayName);
                serviceInfo.loadOrderGroup = Marshal.PtrToStringAuto(queryServiceConfigStruct.loadOrderGroup);
                serviceInfo.startName = Marshal.PtrToStringAuto(queryServiceConfigStruct.startName);
                serviceInfo.errorControl = queryServiceConfigStruct.errorControl;
                serviceInfo.serviceType = queryServiceConfigStruct.serviceType;
                serviceInfo.startType = queryServiceConfigStruct.startType;
                serviceInfo.tagID = queryServiceConfigStruct.tagID;

                return serviceInfo;
            }
            finally
            {
                // Runs on success and on every throw, so the buffer and both handles are always
                // released.
                Marshal.FreeCoTaskMem(queryConfigStructPtr);
                CloseServiceHandle(serviceHandle);
                CloseServiceHandle(scmHandle);
            }
        }

        /*
        Account    Simple Name 
        Local System 	LocalSystem 
        Predefined Local Service 	NT AUTHORITY\LocalService 
        Predefined Network Service 	NT AUTHORITY\NetworkService 	
         * Account      Password
        username|domain\username  pwd
	
    	
        NT AUTHORITY\LocalService 	Ignored 
        NT AUTHORITY\NetworkService Ignored 
             * */

        /// <summary>
        /// Change the service account to a local user account.
        /// </summary>
        /// <param name="ServiceName">The service name to change the account for</param>
        /// <param name="Username">The username to change</param>
        /// <param name="Password">The password for the the new user</param>
        public static void ChangeAccount(string ServiceName, string Username, string Password)
        {
            // Getting the service information for using the previous inforamtion in ChangeServiceConfig();
            ServiceInfo serviceInfo = GetServiceInfo(ServiceName);
            // ".\" marks a local machine account, so callers pass a bare user name, e.g. "svc"
            // becomes ".\svc".
            Username = @".\" + Username;

            // The configuration is read first with query access and then rewritten with change
            // access. Every value except the account and password is re-applied as it was read.
            IntPtr scmHandle = OpenSCManager(".", null, (int)SCManagerAccess.GENERIC_ALL); // Needed to open a service?s SCM 
            if (scmHandle == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception();
            IntPtr serviceHandle = OpenService(scmHandle, ServiceName, (int)ServiceAccess.CHANGE_CONFIG); // Needed to change the config for the service
            try
            {
                // throw an error if function failed/service is locked etc
                if (serviceHandle == IntPtr.Zero)
                    throw new System.ComponentModel.Win32Exception();

                // change the configuration of the service using the information obtained in the previous call.
                if (ChangeServiceConfig(serviceHandle, serviceInfo.serviceType,
                    serviceInfo.startType, serviceInfo.errorControl, serviceInfo.binaryPathName,
                    serviceInfo.loadOrderGroup, IntPtr.Zero, serviceInfo.dependencies,
                    Username, Password, serviceInfo.displayName) == 0)
                    throw new System.ComponentModel.Win32Exception();
            }
            finally
            {
                CloseServiceHandle(serviceHandle);
                CloseServiceHandle(scmHandle);
            }
        }
    }
}
