/*
 * Dials, hangs up and queries one named Windows RAS phonebook entry from the command line. It
 * reports progress and results as short tagged lines on stdout and returns exit code 0 or 1. Main
 * removes the --no-eap-blob flag, then dispatches to connect, disconnect or status; every path
 * uses the per-user rasphone.pbk returned by GetPhonebook. Connect stores credentials first, then
 * picks rasdial.exe or an asynchronous RasDialW call by whether the EAP store returned 0. The
 * RasDialW path shares the static _state, _error, _done and _event with the OnDialEvent callback,
 * so they are reset before each dial. Disconnect and status both enumerate active connections and
 * match the entry name case-insensitively.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;

/// <summary>
/// Native VPN client helper using rasapi32.dll.
///
/// Connect: credentials are stored beforehand via RasSetEapUserDataW (unless
/// --no-eap-blob is passed) and RasSetCredentialsW. When the EAP blob was
/// stored, the entry is dialed through rasdial.exe; otherwise RasDialW is
/// called with a RasDialFunc2 notifier, retrying once with a NULL notifier.
///
/// Disconnect: RasEnumConnectionsW to find the entry, then RasHangUpW.
/// Falls back to rasdial.exe /disconnect if enumeration fails.
/// </summary>
class VpnHelper
{
    /// <summary>
    /// Mask bits ORed into RASCREDENTIALS.dwMask to mark which credential fields are valid.
    /// </summary>
    private const int RASCM_UserName  = 0x00000001;
    private const int RASCM_Password  = 0x00000002;
    /// <summary>
    /// Connection-state values, compared with both the callback's rascs argument and
    /// RASCONNSTATUS.rasconnstate.
    /// </summary>
    private const int RASCS_Connected    = 0x2000;
    private const int RASCS_Disconnected = 0x2001;
    /// <summary>
    /// Timeout in milliseconds, used both for the rasdial.exe process wait and for the wait on the
    /// dial-event notifier.
    /// </summary>
    private const int MAX_WAIT_MS = 50000;

    /// <summary>
    /// dwNotifierType tells RAS how to read lpvNotifier; DoConnect passes 2 together with a
    /// RasDialFunc2 delegate, or 0 together with null.
    /// </summary>
    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RasDialW(
        IntPtr lpExtensions, string lpPhonebook,
        ref RASDIALPARAMS lpParams, uint dwNotifierType,
        RasDialFunc2 lpvNotifier, ref IntPtr lphRasConn);

    [DllImport("rasapi32.dll", SetLastError = true)]
    private static extern int RasHangUpW(IntPtr hConn);

    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RasSetCredentialsW(
        string lpszPhonebook, string lpszEntry,
        ref RASCREDENTIALS lpCredentials, bool fClearCredentials);

    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RasSetEapUserDataW(
        IntPtr hToken, string pszPhonebook, string pszEntry,
        byte[] pbEapData, int dwSizeofEapData);

    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RasGetConnectStatusW(
        IntPtr hrasconn, ref RASCONNSTATUS lpStatus);

    /// <summary>
    /// lpcb is the buffer size in bytes and lpcConnections receives the entry count; [In, Out]
    /// sends the caller-set dwSize in and copies results back.
    /// </summary>
    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RasEnumConnectionsW(
        [In, Out] RASCONN[] lprasconn, ref int lpcb, ref int lpcConnections);

    /// <summary>
    /// dwSize is computed from this layout with Marshal.SizeOf, so adding, removing or reordering
    /// fields changes the size passed to the native side.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=4)]
    private struct RASCONN {
        public int dwSize;
        public IntPtr hrasconn;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] public string szEntryName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=17)]  public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)] public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)] public string szPhonebook;
        public int dwSubEntry;
        public Guid guidEntry;
        public int dwFlags;
        public long luid;
        public Guid guidCorrelationId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=4)]
    private struct RASCONNSTATUS {
        public int dwSize;
        public int rasconnstate;
        public int dwError;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=17)] public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)] public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)] public string szPhoneNumber;
        public int localEndPointType;
        /// <summary>
        /// Callers allocate these 16-byte arrays before each call, so the marshaled buffer matches
        /// SizeConst.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=16)] public byte[] localEndPointAddr;
        public int remoteEndPointType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=16)] public byte[] remoteEndPointAddr;
        public int rasconnsubstate;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct RASCREDENTIALS {
        public int dwSize;
        public int dwMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] public string szUserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] public string szPassword;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=16)]  public string szDomain;
    }

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=4)]
    private struct RASDIALPARAMS {
        public int dwSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] public string szEntryName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)] public string szPhoneNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)] public string szCallbackNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] public string szUserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] public string szPassword;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=16)]  public string szDomain;
        public int dwSubEntry;
        public IntPtr dwCallbackId;
        public int dwIfIndex;
    }

    /// <summary>
    /// Signature of the native progress callback; OnDialEvent is the only method bound to it.
    /// </summary>
    private delegate uint RasDialFunc2(
        IntPtr dwCallbackId, int dwSubEntry, IntPtr hrasconn,
        uint unMsg, int rascs, int dwError, int dwExtendedError);

    /// <summary>
    /// Volatile because OnDialEvent writes these from the RAS notification path while DoConnect
    /// reads them after waiting on _event.
    /// </summary>
    private static volatile int  _state;
    private static volatile int  _error;
    private static volatile bool _done;
    /// <summary>
    /// Signaled once a terminal notification arrives; DoConnect resets it before each RasDialW
    /// call.
    /// </summary>
    private static ManualResetEvent _event = new ManualResetEvent(false);

    // Set when --no-eap-blob flag is passed (used for MS-CHAPv2 / PEAP)
    private static bool _skipEapBlob = false;

    // Dial progress notifier: records state and signals on connect, disconnect or error;
    // returns nonzero so that RasDialW goes on sending notifications
    private static uint OnDialEvent(IntPtr cbId, int sub, IntPtr hConn,
                                    uint msg, int rascs, int error, int extError)
    {
        // Recorded for every notification, including non-terminal ones, so UNKNOWN_STATE reports
        // the most recent state seen.
        _state = rascs;
        Console.WriteLine("STATE:" + rascs + " ERR:" + error);
        Console.Out.Flush();
        // An error code takes precedence over the state: the wait ends at once with _error set,
        // even if rascs would otherwise mean progress.
        if (error != 0) { _error = error; _done = true; _event.Set(); return 1; }
        if (rascs == RASCS_Connected)    { _done = true; _event.Set(); }
        // A disconnect without an error code sets _error to -1, so DoConnect prints DIAL_ERR:-1
        // instead of treating the wait as a success.
        if (rascs == RASCS_Disconnected) { _error = -1; _done = true; _event.Set(); }
        return 1;
    }

    private static string GetPhonebook()
    {
        // Path to the current user's roaming phonebook; the credential stores, the EAP blob store
        // and RasDialW all use it, so the entry must live there.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
    }

    // EAP credential blob for RasSetEapUserDataW (552-byte buffer).
    // Not used when --no-eap-blob is passed.
    private static int StoreEapCredentials(string entry, string user, string pass)
    {
        // Lengths are checked in Encoding.Default bytes, not characters; over 256 bytes returns
        // 87, a non-zero result that sends DoConnect down the RasDialW path.
        byte[] uBytes = Encoding.Default.GetBytes(user);
        byte[] pBytes = Encoding.Default.GetBytes(pass);
        if (uBytes.Length > 256 || pBytes.Length > 256) return 87;

        // Layout: the int 2 at offset 0, the user name from offset 12, the password from offset
        // 269 (12+256+1). A 256-byte user fills 12..267, a 256-byte password fills 269..524, and
        // unused bytes stay zero.
        byte[] eapData = new byte[552];
        BitConverter.GetBytes(2).CopyTo(eapData, 0);
        Array.Copy(uBytes, 0, eapData, 12, uBytes.Length);
        Array.Copy(pBytes, 0, eapData, 12+256+1, pBytes.Length);
        int rc = RasSetEapUserDataW(IntPtr.Zero, GetPhonebook(), entry, eapData, eapData.Length);
        // Both arrays are zeroed after the call so the plaintext password bytes do not stay in
        // them.
        Array.Clear(eapData, 0, eapData.Length);
        Array.Clear(pBytes,  0, pBytes.Length);
        return rc;
    }

    // Standard credential storage via RasSetCredentialsW.
    private static int StoreRasCredentials(string entry, string user, string pass)
    {
        string phonebook = GetPhonebook();
        var creds = new RASCREDENTIALS();
        creds.dwSize    = Marshal.SizeOf(typeof(RASCREDENTIALS));
        // The mask marks only the user name and password as set; szDomain is sent empty.
        creds.dwMask    = RASCM_UserName | RASCM_Password;
        creds.szUserName= user;
        creds.szPassword= pass;
        creds.szDomain  = "";
        // false for fClearCredentials means the given values are stored rather than removed.
        return RasSetCredentialsW(phonebook, entry, ref creds, false);
    }

    /// <summary>
    /// Dial using rasdial.exe, parsing its stdout for the RAS error code.
    /// Stdout is captured internally — it is NOT written back to the caller's stdout,
    /// so the caller still sees only our CONNECTED / DIAL_ERR:NNN lines.
    /// </summary>
    private static int DialWithRasdial(string entry)
    {
        // Quotes are stripped from the entry name before it is wrapped in quotes, so the name
        // reaches rasdial.exe as one argument even if it has spaces.
        var psi = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "rasdial.exe"),
            "\"" + entry.Replace("\"", "") + "\"");
        psi.UseShellExecute        = false;
        psi.CreateNoWindow         = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError  = true;
        Console.WriteLine("DIALING...");
        Console.Out.Flush();
        string output;
        int rasExitCode;
        using (var p = Process.Start(psi))
        {
            // stdout and stderr are concatenated so the error-number search below covers both
            // streams.
            output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            if (!p.WaitForExit(MAX_WAIT_MS))
            {
                try { p.Kill(); } catch { }
                Console.WriteLine("TIMEOUT");
                // A timeout kills the process and returns 1 without a DIAL_ERR line; the caller
                // sees only TIMEOUT.
                return 1;
            }
            rasExitCode = p.ExitCode;
        }
        // Parse RAS error codes from rasdial output ("... error 691 ...").
        var errMatch = Regex.Match(output, @"error (\d+)");
        // Success needs both exit code 0 and no "error N" text. Output containing "error 691"
        // prints DIAL_ERR:691; exit code 623 with no match prints DIAL_ERR:623.
        if (rasExitCode == 0 && !errMatch.Success)
        {
            Console.WriteLine("CONNECTED");
            return 0;
        }
        Console.WriteLine("DIAL_ERR:" + (errMatch.Success ? errMatch.Groups[1].Value : rasExitCode.ToString()));
        return 1;
    }

    private static int DoConnect(string entry, string server, string user, string pass)
    {
        string phonebook = GetPhonebook();

        // EAP path: store the EAP credential blob unless --no-eap-blob was passed.
        int eapStoreResult = -1;
        // eapStoreResult stays -1 when skipped, so a skipped store, a 87 result and a RAS failure
        // all take the RasDialW branch below.
        if (!_skipEapBlob)
        {
            eapStoreResult = StoreEapCredentials(entry, user, pass);
            Console.WriteLine("EAP_STORE:" + eapStoreResult);
        }
        else
        {
            Console.WriteLine("EAP_STORE:SKIPPED(PEAP)");
            // Clear any stale EAP blob
            byte[] emptyBlob = new byte[0];
            // Stores a zero-length blob over any earlier one for this entry; the return code is
            // not checked.
            RasSetEapUserDataW(IntPtr.Zero, phonebook, entry, emptyBlob, 0);
        }

        // Store credentials via RasSetCredentialsW.
        int storeResult = StoreRasCredentials(entry, user, pass);
        // The result is only printed; dialing continues whether or not the store succeeded.
        Console.WriteLine("CRED_STORE:" + storeResult);

        var rasDialParams = new RASDIALPARAMS();
        rasDialParams.dwSize            = Marshal.SizeOf(typeof(RASDIALPARAMS));
        rasDialParams.szEntryName       = entry;
        rasDialParams.szUserName        = user;
        // The RASDIALPARAMS are passed only in the RasDialW branch, where eapStoreResult is never
        // 0, so that call always carries the password.
        rasDialParams.szPassword        = (eapStoreResult == 0) ? "" : pass;
        rasDialParams.szPhoneNumber     = "";
        rasDialParams.szCallbackNumber  = "";
        rasDialParams.szDomain          = "";
        rasDialParams.dwSubEntry        = 0;
        rasDialParams.dwCallbackId      = IntPtr.Zero;
        rasDialParams.dwIfIndex         = 0;

        if (eapStoreResult == 0)
        {
            // EAP blob stored: dial through rasdial.exe, which reports the
            // RAS error code on its stdout.
            return DialWithRasdial(entry);
        }
        else
        {
            // EAP blob skipped or not stored: dial with RasDialW and a
            // RasDialFunc2 notifier; the password is passed in RASDIALPARAMS.
            IntPtr hConn = IntPtr.Zero;
            // Reset before RasDialW, because the callback can fire before RasDialW returns and
            // must not meet values from an earlier dial.
            _done = false; _error = 0; _state = 0; _event.Reset();
            RasDialFunc2 notifier = new RasDialFunc2(OnDialEvent);
            // The GCHandle keeps the delegate reachable while native code holds its pointer; it is
            // freed in the finally after the wait or an early return.
            var notifierHandle = GCHandle.Alloc(notifier);
            try
            {
                Console.WriteLine("DIALING...");
                Console.Out.Flush();
                // With a notifier this call is asynchronous: rc 0 only means the dial started, and
                // the outcome arrives through OnDialEvent.
                int rc = RasDialW(IntPtr.Zero, phonebook, ref rasDialParams,
                                  0x00000002, notifier, ref hConn);
                if (rc != 0)
                {
                    Console.WriteLine("DIAL_INIT_ERR:" + rc);
                    if (hConn != IntPtr.Zero) RasHangUpW(hConn);
                    hConn = IntPtr.Zero;
                    // Final retry with NULL callback as last resort
                    rc = RasDialW(IntPtr.Zero, phonebook, ref rasDialParams,
                                  0x00000000, null, ref hConn);
                    if (rc != 0)
                    {
                        Console.WriteLine("DIAL_ERR:" + rc);
                        if (hConn != IntPtr.Zero) RasHangUpW(hConn);
                        return 1;
                    }
                    Console.WriteLine("CONNECTED");
                    return 0;
                }
                // signaled is false only when the 50-second wait ran out before OnDialEvent set
                // the event.
                bool signaled = _event.WaitOne(MAX_WAIT_MS);
                if (_done && _error == 0 && _state == RASCS_Connected)
                { Console.WriteLine("CONNECTED"); return 0; }
                if (_done && _error != 0)
                {
                    Console.WriteLine("DIAL_ERR:" + _error);
                    if (hConn != IntPtr.Zero) RasHangUpW(hConn);
                    return 1;
                }
                // Notifier never signaled — poll RasGetConnectStatusW
                if (!signaled)
                {
                    var st = new RASCONNSTATUS();
                    st.dwSize = Marshal.SizeOf(typeof(RASCONNSTATUS));
                    st.localEndPointAddr  = new byte[16];
                    st.remoteEndPointAddr = new byte[16];
                    // The return code is not checked; if the call fails, rasconnstate keeps its
                    // zero default, which does not equal RASCS_Connected, so TIMEOUT follows.
                    RasGetConnectStatusW(hConn, ref st);
                    if (st.rasconnstate == RASCS_Connected)
                    { Console.WriteLine("CONNECTED"); return 0; }
                    Console.WriteLine("TIMEOUT");
                    if (hConn != IntPtr.Zero) RasHangUpW(hConn);
                    return 1;
                }
                Console.WriteLine("UNKNOWN_STATE:" + _state);
                return 1;
            }
            finally { notifierHandle.Free(); }
        }
    }

    private static int DoDisconnect(string entry)
    {
        // First call probes with a one-element buffer. With three active connections it returns
        // 603 and sets count to 3, and the retry below uses a three-element array whose every
        // dwSize is set.
        int structSize = Marshal.SizeOf(typeof(RASCONN));
        var conns = new RASCONN[1];
        conns[0].dwSize = Marshal.SizeOf(typeof(RASCONN));
        int cb = structSize, count = 0;
        int rc = RasEnumConnectionsW(conns, ref cb, ref count);
        if (rc == 603)  // ERROR_BUFFER_TOO_SMALL
        {
            conns = new RASCONN[count];
            for (int i = 0; i < count; i++) conns[i].dwSize = Marshal.SizeOf(typeof(RASCONN));
            rc = RasEnumConnectionsW(conns, ref cb, ref count);
        }
        // A result of 603 also enters the search, which walks count entries.
        if (rc == 0 || rc == 603)
        {
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                // Every connection whose name matches is hung up, not only the first.
                if (string.Equals(conns[i].szEntryName, entry, StringComparison.OrdinalIgnoreCase))
                {
                    RasHangUpW(conns[i].hrasconn);
                    found = true;
                    // Wait until the connection handle becomes invalid (ERROR_INVALID_HANDLE).
                    var stPoll = new RASCONNSTATUS();
                    stPoll.dwSize = Marshal.SizeOf(typeof(RASCONNSTATUS));
                    stPoll.localEndPointAddr = new byte[16];
                    stPoll.remoteEndPointAddr = new byte[16];
                    // Polls up to 60 times at 50 ms, about 3 seconds, then moves on whether or not
                    // the handle has gone.
                    for (int w = 0; w < 60; w++)
                    {
                        int s = RasGetConnectStatusW(conns[i].hrasconn, ref stPoll);
                        if (s == 6 /* ERROR_INVALID_HANDLE */) break;
                        Thread.Sleep(50);
                    }
                }
            }
            Console.WriteLine(found ? "DISCONNECTED" : "NOT_CONNECTED");
            // Returns 0 whether or not a match was found; only the printed word differs.
            return 0;
        }
        Console.WriteLine("ENUM_ERR:" + rc);
        // Enumeration failures other than 603 fall back to rasdial.exe, which reports DISCONNECTED
        // without checking the outcome.
        return HangUpWithRasdial(entry);
    }

    private static int HangUpWithRasdial(string entry)
    {
        var psi = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "rasdial.exe"),
            "\"" + entry.Replace("\"", "") + "\" /disconnect");
        psi.UseShellExecute = false;
        psi.CreateNoWindow  = true;
        // Waits up to 15 seconds; the exit code is not read, and DISCONNECTED is printed even if
        // the wait timed out.
        using (var p = Process.Start(psi)) p.WaitForExit(15000);
        Console.WriteLine("DISCONNECTED");
        return 0;
    }

    /// <summary>
    /// Always returns 0 and reports the outcome as text. If enumeration fails with a code other
    /// than 603, count stays 0 and DISCONNECTED is printed.
    /// </summary>
    private static int DoStatus(string entry)
    {
        int structSize = Marshal.SizeOf(typeof(RASCONN));
        var conns = new RASCONN[1];
        conns[0].dwSize = Marshal.SizeOf(typeof(RASCONN));
        int cb = structSize, count = 0;
        int rc = RasEnumConnectionsW(conns, ref cb, ref count);
        if (rc == 603)
        {
            conns = new RASCONN[count];
            for (int i = 0; i < count; i++) conns[i].dwSize = Marshal.SizeOf(typeof(RASCONN));
            rc = RasEnumConnectionsW(conns, ref cb, ref count);
        }
        for (int i = 0; i < count; i++)
        {
            if (string.Equals(conns[i].szEntryName, entry, StringComparison.OrdinalIgnoreCase))
            {
                var st = new RASCONNSTATUS();
                st.dwSize = Marshal.SizeOf(typeof(RASCONNSTATUS));
                st.localEndPointAddr  = new byte[16];
                st.remoteEndPointAddr = new byte[16];
                int src = RasGetConnectStatusW(conns[i].hrasconn, ref st);
                // A failed status query is reported as STATUS_ERR with the RAS code, still with
                // exit code 0.
                if (src != 0) { Console.WriteLine("STATUS_ERR:" + src); return 0; }
                if (st.rasconnstate == RASCS_Connected) { Console.WriteLine("CONNECTED"); return 0; }
                // Any non-connected state, for example one still in progress, is printed as its
                // raw numeric value.
                Console.WriteLine("STATE:" + st.rasconnstate);
                return 0;
            }
        }
        Console.WriteLine("DISCONNECTED");
        return 0;
    }

    static int Main(string[] args)
    {
        // Filter out optional flags before index-based access
        var positionalArgs = new System.Collections.Generic.List<string>();
        // The flag is accepted in any position and removed before index-based access, so "connect
        // --no-eap-blob vpn s u p" still puts the entry at args[1].
        foreach (var a in args)
        {
            if (a == "--no-eap-blob") _skipEapBlob = true;
            else positionalArgs.Add(a);
        }
        args = positionalArgs.ToArray();
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: VpnHelper <connect|disconnect|status> <entry> [server] [user] [pass] [--no-eap-blob]");
            return 1;
        }
        // Only the action is lower-cased; the entry name keeps its case, which the
        // case-insensitive comparisons then ignore.
        string action = args[0].ToLower();
        string entry  = args[1];
        try
        {
            switch (action)
            {
                case "connect":
                {
                    // connect needs four values after the action: entry, server, user and
                    // password.
                    if (args.Length < 5) { Console.WriteLine("connect requires: entry server user pass"); return 1; }
                    return DoConnect(entry, args[2], args[3], args[4]);
                }
                case "disconnect": return DoDisconnect(entry);
                case "status":     return DoStatus(entry);
                default:
                    Console.WriteLine("Unknown action: " + action);
                    return 1;
            }
        }
        catch (Exception ex)
        {
            // Any exception thrown by the RAS wrappers or process starts becomes one EXCEPTION
            // line and exit code 1.
            Console.WriteLine("EXCEPTION:" + ex.GetType().Name + ":" + ex.Message);
            return 1;
        }
    }
}
