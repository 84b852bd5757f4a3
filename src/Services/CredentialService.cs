/*
 * Reads, writes and deletes generic Windows credentials whose secrets are UTF-8 text, via P/Invoke
 * into advapi32. Each public method first passes its target through Checked, so no native call is
 * made for a name without TargetPrefix. Read copies the native blob into a managed array and then
 * releases it with CredFree; Write copies the secret into CoTaskMem memory for CredWrite and frees
 * it afterwards. A missing credential gives null from Read and is ignored by Delete; other Win32
 * errors become Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace BrabeVio.Services;

// Windows Credential Manager, generic credentials stored as UTF-8 blobs.
public class CredentialService : ICredentialService
{
    public const string TargetPrefix = "BrabeVio_";

    // Shown as the user name in the Credential Manager UI.
    private const string CredentialUserName = "GartaRix";

    private const int CredTypeGeneric = 1;
    /// <summary>
    /// Stored for this user on this machine, kept across logon sessions.
    /// </summary>
    private const int CredPersistLocalMachine = 2;

    private const int ErrorNotFound = 1168;

    // CRED_MAX_CREDENTIAL_BLOB_SIZE.
    private const int MaxBlobBytes = 2560;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern void CredFree(IntPtr credential);

    /// <summary>
    /// Field order and sizes follow the native CREDENTIALW layout; LastWritten holds the FILETIME
    /// as a long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    public string? Read(string target)
    {
        // On success ptr points at memory owned by the credential API, which must go back through
        // CredFree.
        if (!CredRead(Checked(target), CredTypeGeneric, 0, out var ptr))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound)
                return null;
            throw new Win32Exception(error, $"Reading the credential {target} failed.");
        }
        try
        {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            // An empty blob reads as null, so it looks the same as a missing credential.
            if (credential.CredentialBlobSize == 0 || credential.CredentialBlob == IntPtr.Zero)
                return null;
            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            // Runs even if marshalling or decoding throws, so the native buffer is never leaked.
            CredFree(ptr);
        }
    }

    public void Write(string target, string secret)
    {
        var bytes = Encoding.UTF8.GetBytes(secret);
        // The cap counts UTF-8 bytes, not characters: 1000 three-byte characters make 3000 bytes
        // and are rejected.
        if (bytes.Length > MaxBlobBytes)
        {
            throw new ArgumentException(
                $"The secret for {target} is {bytes.Length} bytes; the credential store keeps at most {MaxBlobBytes}.",
                nameof(secret));
        }

        // Freed in the finally whether CredWrite succeeds, fails, or Checked throws first.
        var unmanaged = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, unmanaged, bytes.Length);
            var credential = new CREDENTIAL
            {
                Type = CredTypeGeneric,
                TargetName = Checked(target),
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = unmanaged,
                Persist = CredPersistLocalMachine,
                UserName = CredentialUserName,
            };
            if (!CredWrite(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Saving the credential {target} failed.");
        }
        finally
        {
            Marshal.FreeCoTaskMem(unmanaged);
        }
    }

    public void Delete(string target)
    {
        if (CredDelete(Checked(target), CredTypeGeneric, 0))
            return;
        // Read straight after the call, which SetLastError = true makes reliable.
        var error = Marshal.GetLastWin32Error();
        if (error != ErrorNotFound)
            throw new Win32Exception(error, $"Removing the credential {target} failed.");
    }

    private static string Checked(string target)
    {
        // Ordinal and case-sensitive, so "brabevio_x" is rejected.
        if (!target.StartsWith(TargetPrefix, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"{target} does not start with {TargetPrefix}, so it could name another program's credential.",
                nameof(target));
        }
        return target;
    }
}
