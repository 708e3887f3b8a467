/*
 * Stores, reads and deletes one password per account Guid in the Windows credential manager
 * through the advapi32 Cred functions. Each entry is a generic credential whose target name comes
 * from Ziel, so Speichern, Laden and Loeschen must get the same Guid to reach the same entry. The
 * password is held as UTF-16 bytes in the credential blob, and Laden rebuilds the string by
 * halving the blob's byte size.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace DalmeMex.Services;

public static class WindowsAnmeldedaten
{
    private const uint CredTypeGeneric = 0x00000001;
    /// <summary>
    /// Persist value that keeps the credential for this user across logons on this machine.
    /// </summary>
    private const uint CredPersistLocalMachine = 0x00000002;

    /// <summary>
    /// Field order and types must match the native CREDENTIALW structure exactly; CharSet.Unicode
    /// marshals the strings as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite([In] ref Credential credential, [In] uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    private static string Ziel(Guid kontoId)
    {
        // "N" formats the Guid as 32 hex digits without hyphens, giving a target such as
        // DalmeMex/0f8fad5bd9cb469fa16570867728950e.
        return $"DalmeMex/{kontoId:N}";
    }

    public static void Speichern(Guid kontoId, string benutzername, string kennwort)
    {
        // Encoding.Unicode gives two bytes per UTF-16 code unit, so "abc" becomes 6 bytes and
        // Laden later reads 6 / 2 = 3 characters.
        byte[] kennwortBytes = Encoding.Unicode.GetBytes(kennwort);
        // The blob sits in unmanaged memory because the struct passes only a pointer to it;
        // finally frees it whether or not CredWrite succeeds.
        IntPtr blob = Marshal.AllocCoTaskMem(kennwortBytes.Length);

        try
        {
            Marshal.Copy(kennwortBytes, 0, blob, kennwortBytes.Length);

            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = Ziel(kontoId),
                CredentialBlobSize = (uint)kennwortBytes.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = benutzername
            };

            // CredWrite creates the entry or replaces one with the same target and type, so saving
            // again for an account overwrites its old password.
            if (!CredWrite(ref credential, 0))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            // Overwrites the unmanaged copy with zeros before freeing it and clears the managed
            // array too; the copy is skipped for an empty password.
            if (kennwortBytes.Length > 0)
            {
                Marshal.Copy(new byte[kennwortBytes.Length], 0, blob, kennwortBytes.Length);
            }

            Marshal.FreeCoTaskMem(blob);
            CryptographicOperations.ZeroMemory(kennwortBytes);
        }
    }

    public static string? Laden(Guid kontoId)
    {
        // Any failure, including no stored entry, returns null, so callers cannot tell a missing
        // entry from another read error.
        if (!CredRead(Ziel(kontoId), CredTypeGeneric, 0, out IntPtr zeiger))
        {
            return null;
        }

        try
        {
            Credential credential = Marshal.PtrToStructure<Credential>(zeiger);

            // A stored empty password has no blob, so it comes back as an empty string rather than
            // null.
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
            {
                return "";
            }

            return Marshal.PtrToStringUni(
                credential.CredentialBlob,
                (int)credential.CredentialBlobSize / 2);
        }
        finally
        {
            // The buffer from CredRead belongs to Windows and is released with CredFree only after
            // the string has been copied out.
            CredFree(zeiger);
        }
    }

    public static void Loeschen(Guid kontoId)
    {
        // The result of CredDelete is ignored, so deleting for an account with no stored password
        // neither fails nor throws.
        CredDelete(Ziel(kontoId), CredTypeGeneric, 0);
    }
}
