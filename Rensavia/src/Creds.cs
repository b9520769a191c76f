/*
 * Stores, reads and removes passwords as Windows generic credentials named by a fixed prefix plus
 * a caller's id. Save hands Windows the secret's UTF-16 bytes in unmanaged memory, then wipes and
 * frees that memory. Read turns the returned blob back into a string. A missing credential comes
 * back as null from Read and is ignored by Delete; other Windows errors from Save and Delete
 * become Win32Exceptions.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Rensavia
{
    /// <summary>
    /// Saved passwords, in Windows Credential Manager only: generic credentials named
    /// "RENSAVIA:" + id, kept for this user on this machine.
    /// </summary>
    public static class Creds
    {
        /// <summary>
        /// Every target name starts with this, which lets DeleteAll find them all with one wildcard
        /// filter.
        /// </summary>
        const string Prefix = "RENSAVIA:";
        const int CRED_TYPE_GENERIC = 1;
        /// <summary>
        /// Keeps the credential across logon sessions on this machine.
        /// </summary>
        const int CRED_PERSIST_LOCAL_MACHINE = 2;
        const int ERROR_NOT_FOUND = 1168;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CREDENTIAL
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredWrite(ref CREDENTIAL credential, int flags);
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredRead(string target, int type, int flags, out IntPtr credential);
        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredDelete(string target, int type, int flags);
        [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredEnumerate(string filter, int flags, out int count, out IntPtr credentials);
        [DllImport("advapi32.dll")]
        static extern void CredFree(IntPtr buffer);

        /// <summary>Throws a Win32Exception when Windows refuses the credential.</summary>
        public static void Save(string id, string user, string secret)
        {
            // A null secret is saved as empty. UTF-16 takes two bytes per character, so "abc"
            // becomes a 6-byte blob.
            byte[] blob = Encoding.Unicode.GetBytes(secret ?? "");
            // At least one byte is allocated, so an empty secret still gets a valid pointer.
            IntPtr mem = Marshal.AllocHGlobal(Math.Max(1, blob.Length));
            try
            {
                Marshal.Copy(blob, 0, mem, blob.Length);
                var c = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = Prefix + id,
                    UserName = user ?? "",
                    CredentialBlobSize = blob.Length,
                    CredentialBlob = mem,
                    Persist = CRED_PERSIST_LOCAL_MACHINE
                };
                // The error is read at once, before another call can overwrite the thread's last
                // error.
                if (!CredWrite(ref c, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                // The secret is wiped from unmanaged memory before it is released.
                Marshal.Copy(new byte[blob.Length], 0, mem, blob.Length);
                Marshal.FreeHGlobal(mem);
                // The managed copy of the bytes is cleared too; the caller's string is left as it
                // is.
                Array.Clear(blob, 0, blob.Length);
            }
        }

        /// <summary>The saved secret, or null when there is none.</summary>
        public static string Read(string id)
        {
            IntPtr p;
            // Any failure, not only a missing credential, reads as none saved.
            if (!CredRead(Prefix + id, CRED_TYPE_GENERIC, 0, out p)) return null;
            try
            {
                var c = (CREDENTIAL)Marshal.PtrToStructure(p, typeof(CREDENTIAL));
                // The size is in bytes, so halving it gives UTF-16 characters: a 6-byte blob
                // yields 3. A null blob pointer means an empty secret, not a missing one.
                return c.CredentialBlob == IntPtr.Zero ? "" : Marshal.PtrToStringUni(c.CredentialBlob, c.CredentialBlobSize / 2);
            }
            finally { CredFree(p); }
        }

        public static bool Has(string id)
        {
            // An empty saved secret still counts as present.
            return Read(id) != null;
        }

        /// <summary>No error when there is nothing to delete.</summary>
        public static void Delete(string id)
        {
            if (!CredDelete(Prefix + id, CRED_TYPE_GENERIC, 0))
            {
                int err = Marshal.GetLastWin32Error();
                // Any other error, such as access denied, is passed on.
                if (err != ERROR_NOT_FOUND) throw new Win32Exception(err);
            }
        }

        /// <summary>Every credential RENSAVIA saved: the lock, the sign-in secret and each password.</summary>
        public static void DeleteAll()
        {
            int count;
            IntPtr list;
            // With no match or a failed enumeration, it returns quietly.
            if (!CredEnumerate(Prefix + "*", 0, out count, out list)) return;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // The list is an array of pointers, so entry i sits i pointer-widths in.
                    var c = (CREDENTIAL)Marshal.PtrToStructure(Marshal.ReadIntPtr(list, i * IntPtr.Size), typeof(CREDENTIAL));
                    // Each entry is deleted with its own type. A failed delete is skipped, and the
                    // loop goes on.
                    CredDelete(c.TargetName, c.Type, 0);
                }
            }
            finally { CredFree(list); }
        }
    }
}
