using Torritix.SupportAssist.Client.Logger;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Torritix.SupportAssist.Client.WebServiceLayer.External
{
    public struct MIB_TCPROW_OWNER_PID
    {
        /// <summary>
        /// The local state of the TCP connection, specified as a value from the MIB_TCP_STATE enumeration.
        /// This member can be set to a value from the MIB_TCP_STATE enumeration, but such usage is not supported and will produce unpredictable results
        /// </summary>
        public uint state;
        public uint localAddr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] localPort;
        public uint remoteAddr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] remotePort;

        /// <summary>
        /// The owning process identifier associated with the local and remote port numbers, foreign address, and TCP connection. 
        /// This is set to 0 by function if the bInherit parameter of this function is set to FALSE.
        /// </summary>
        public uint owningPid;

        /// <summary>
        /// The owning process identifier associated with the local and remote port numbers, foreign address, and TCP connection. 
        /// </summary>
        public uint ProcessId
        {
            get
            {
                return owningPid;
            }
        }

        /// <summary>
        /// The local IPv4 address for the TCP connection.
        /// This member can be set to one of the IPv4 addresses for the local computer, such as the IPv4 address for a network interface card, but most often this member is set to zero to indicate that the application will listen for client connection requests on all network interface cards.
        /// This value is stored in network byte order. 
        /// </summary>
        public IPAddress LocalAddress
        {
            get
            {
                return new IPAddress(localAddr);
            }
        }

        /// <summary>
        /// The local port number for the TCP connection.
        /// This is the port number that the current TCP connection uses to receive client connection requests, and is the port number that the TCP service uses to service the TCP connection.
        /// This value is stored in network byte order.
        /// </summary>
        public ushort LocalPort
        {
            get
            {
                return BitConverter.ToUInt16(new byte[2] { localPort[1], localPort[0] }, 0);
            }
        }
        /// <summary>
        /// The IPv4 remote address for the TCP connection.
        /// This is the address on the remote computer that has an active TCP connection on the port specified by the MIB_TCPROW_OWNER_MODULE structure.
        /// </summary>
        public IPAddress RemoteAddress
        {
            get
            {
                return new IPAddress(remoteAddr);
            }
        }
        /// <summary>
        /// The IPv4 remote port number for the specified TCP connection.
        /// This is the port on the remote computer that has an active TCP connection on the local port specified by the MIB_TCPROW_OWNER_MODULE structure.
        /// </summary>
        public ushort RemotePort
        {
            get
            {
                return BitConverter.ToUInt16(new byte[2] { remotePort[1], remotePort[0] }, 0);
            }
        }

        /// <summary>
        /// The state of the TCP connection.
        /// </summary>
        public MIB_TCP_STATE State
        {
            get
            {
                return (MIB_TCP_STATE)state;
            }
        }
    }

    public struct MIB_TCPTABLE_OWNER_PID
    {
        public uint dwNumEntries;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
        public MIB_TCPROW_OWNER_PID[] table;
    }

    public enum MIB_TCP_STATE
    {
        MIB_TCP_STATE_CLOSED = 0,
        MIB_TCP_STATE_LISTEN = 1,
        MIB_TCP_STATE_SYN_SENT = 2,
        MIB_TCP_STATE_SYN_RCVD = 3,
        MIB_TCP_STATE_ESTAB = 4,
        MIB_TCP_STATE_FIN_WAIT1 = 5,
        MIB_TCP_STATE_FIN_WAIT2 = 6,
        MIB_TCP_STATE_CLOSE_WAIT = 7,
        MIB_TCP_STATE_CLOSING = 8,
        MIB_TCP_STATE_LAST_ACK = 9,
        MIB_TCP_STATE_TIME_WAIT = 10,
        MIB_TCP_STATE_DELETE_TCB = 11,
    }

    public enum TCP_TABLE_CLASS
    {
        TCP_TABLE_BASIC_LISTENER,
        TCP_TABLE_BASIC_CONNECTIONS,
        TCP_TABLE_BASIC_ALL,
        TCP_TABLE_OWNER_PID_LISTENER,
        TCP_TABLE_OWNER_PID_CONNECTIONS,
        TCP_TABLE_OWNER_PID_ALL,
        TCP_TABLE_OWNER_MODULE_LISTENER,
        TCP_TABLE_OWNER_MODULE_CONNECTIONS,
        TCP_TABLE_OWNER_MODULE_ALL
    }

    public class TcpConnectionHelper
    {
        private readonly Logger.ILogger Logger = LogManager.GetLogger(typeof(TcpConnectionHelper));

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, uint reserved = 0);

        const int AF_INET = 2;    // IP_v4

        /// <summary>
        /// Gets process id of browser based on local port and remote port provided by mini browser
        /// </summary>
        public string GetBrowserProcessId(int localPort, int remotePort)
        {
            Logger.Debug("Getting the process id for the browser");
            MIB_TCPROW_OWNER_PID pid = GetTCPConnections<MIB_TCPROW_OWNER_PID, MIB_TCPTABLE_OWNER_PID>(AF_INET).FirstOrDefault(x => x.RemotePort == localPort && x.LocalPort == remotePort);
            return pid.ProcessId.ToString();
        }

        /// <summary>
        /// Gets all TCP connections that are currently active
        /// </summary>
        /// <typeparam name="IPR">Type of row that will be returned, either owner or owner and process ID</typeparam>
        /// <typeparam name="IPT">Type of table that is returned, either MIB_TCPTABLE_OWNER_PID or MIB_TCPTABLE_OWNER_MODULE</typeparam>
        /// <param name="ipVersion">IPv4 or IPv6</param>
        /// <returns>List of TCP connections</returns>
        private List<IPR> GetTCPConnections<IPR, IPT>(int ipVersion)
        { //IPR = Row Type, IPT = Table Type
            Logger.Debug("Getting the TCP connection");
            IPR[] tableRows;
            int buffSize = 0;
            var dwNumEntriesField = typeof(IPT).GetField("dwNumEntries");
            // how much memory do we need?
            _ = GetExtendedTcpTable(IntPtr.Zero, ref buffSize, true, ipVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
            IntPtr tcpTableRecordsPtr = Marshal.AllocHGlobal(buffSize);
            try
            {
                uint ret = GetExtendedTcpTable(tcpTableRecordsPtr, ref buffSize, true, ipVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
                if (ret != 0)
                {
                    return new List<IPR>();
                }
                IPT table = (IPT)Marshal.PtrToStructure(tcpTableRecordsPtr, typeof(IPT));
                int rowStructSize = Marshal.SizeOf(typeof(IPR));
                uint numEntries = (uint)dwNumEntriesField.GetValue(table);
                tableRows = new IPR[numEntries];

                IntPtr rowPtr = tcpTableRecordsPtr + 4;
                for (int i = 0; i < numEntries; i++)
                {
                    tableRows[i] = (IPR)Marshal.PtrToStructure(rowPtr, typeof(IPR));
                    rowPtr = rowPtr + rowStructSize;   // next entry
                }
            }
            finally
            {
                Marshal.FreeHGlobal(tcpTableRecordsPtr);
            }
            if (tableRows == null)
            {
                return new List<IPR>();
            }
            return tableRows.ToList();
        }
    }
}
