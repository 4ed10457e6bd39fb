/*
 * Stores, reads and deletes access tokens as generic credentials in the Windows credential store
 * through advapi32 calls. Tokens are written as UTF-16 bytes and read back by halving the blob
 * size to get a character count. Reading falls back to an environment variable when the store
 * gives nothing. Every unmanaged buffer is freed in a finally block.
 */
using System.Runtime.InteropServices;
using TortaRio.Services;
namespace TortaRio.Handlers;
public static class CredentialManager
{
    private const uint CRED_TYPE_GENERIC         = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
    /// <summary>
    /// The fields mirror the Win32 credential record in order, because sequential layout maps them
    /// by position. Reordering them would break both reading and writing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint   Flags; public uint Type; public nint TargetName;
        public nint   Comment; public FILETIME LastWritten;
        public uint   CredentialBlobSize; public nint CredentialBlob;
        public uint   Persist; public uint AttributeCount;
        public nint   Attributes; public nint TargetAlias; public nint UserName;
    }
    [StructLayout(LayoutKind.Sequential)] private struct FILETIME { public uint dwLowDateTime, dwHighDateTime; }
    [DllImport("advapi32.dll", EntryPoint = "CredRead",    CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);
    [DllImport("advapi32.dll", EntryPoint = "CredWrite",   CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite([In] ref CREDENTIAL userCredential, uint flags);
    [DllImport("advapi32.dll", EntryPoint = "CredFree",    SetLastError = true)]
    private static extern void CredFree(nint cred);
    [DllImport("advapi32.dll", EntryPoint = "CredDelete",  CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);
    public static string? GetToken(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        try
        {
            if (CredRead(key, CRED_TYPE_GENERIC, 0, out var ptr))
            {
                // The record that CredRead returns must be released with CredFree, which the
                // finally below does even when reading the blob throws.
                try
                {
                    var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
                    if (cred.CredentialBlobSize > 0 && cred.CredentialBlob != IntPtr.Zero)
                        return Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / 2);
                }
                finally
                {
                    CredFree(ptr);
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Warn($"Windows Credential Manager 읽기 실패 ({key}): {ex.Message}");
        }
        // Reached when the key is absent, its blob is empty or reading failed. For example, key
        // my_api reads the variable MY_API, and the result is null if that variable is unset.
        return Environment.GetEnvironmentVariable(key.ToUpperInvariant());
    }
    public static void SetToken(string key, string token)
    {
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(token)) return;
        // UTF-16 is the encoding that GetToken's halved size expects.
        var tokenBytes = System.Text.Encoding.Unicode.GetBytes(token);
        var blob       = Marshal.AllocHGlobal(tokenBytes.Length);
        var targetPtr  = Marshal.StringToCoTaskMemUni(key);
        var userPtr    = Marshal.StringToCoTaskMemUni(Environment.UserName);
        try
        {
            Marshal.Copy(tokenBytes, 0, blob, tokenBytes.Length);
            var cred = new CREDENTIAL
            {
                Type               = CRED_TYPE_GENERIC, TargetName         = targetPtr, UserName = userPtr,
                CredentialBlobSize = (uint)tokenBytes.Length, CredentialBlob = blob,   Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            if (!CredWrite(ref cred, 0))
                LogService.Error($"토큰 저장 실패: {key}, 오류 코드: {Marshal.GetLastWin32Error()}");
            else
                LogService.Info($"토큰 저장 완료: {key}");
        }
        finally
        {
            // The buffers are freed after the call whether or not the write succeeded.
            Marshal.FreeHGlobal(blob);
            Marshal.FreeCoTaskMem(targetPtr);
            Marshal.FreeCoTaskMem(userPtr);
        }
    }
    /// <summary>
    /// Returns false for an empty key, or when the store refuses the delete, such as for a key that
    /// was never saved.
    /// </summary>
    public static bool DeleteToken(string key)
        => !string.IsNullOrEmpty(key) && CredDelete(key, CRED_TYPE_GENERIC, 0);
}
