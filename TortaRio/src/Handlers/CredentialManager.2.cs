/*
 * Stores, reads and deletes generic secrets in the Windows credential store through advapi32
 * P/Invoke, keyed by a target name. Text is kept as a UTF-16 byte blob. SetToken encodes and
 * writes it. GetToken decodes it by halving the byte count, and falls back to an environment
 * variable when nothing usable is read. Every native buffer is released in a finally block,
 * whether or not the native call succeeds.
 */
using System.Runtime.InteropServices;
using TortaRio.Services;
using System.Text;

namespace TortaRio.Handlers;

/// <summary>
/// Windows Credential Manager 래퍼 — 토큰 안전 저장/읽기/삭제
/// </summary>
public static class CredentialManager
{
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite([In] ref CREDENTIAL userCredential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern void CredFree(nint cred);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    /// <summary>
    /// These are Win32 values: a generic, application-defined credential type, persisted beyond the
    /// current logon session on this machine.
    /// </summary>
    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Field order and widths must mirror the native CREDENTIAL structure because the layout is
    /// sequential. Strings are held as raw pointers, so their memory is allocated and freed by
    /// hand.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public nint TargetName;
        public nint Comment;
        public FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public nint TargetAlias;
        public nint UserName;
    }

    private struct FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    /// <summary>
    /// Returns null for an empty key. Otherwise CredRead's native buffer is always freed with
    /// CredFree. A missing credential, an empty blob or a thrown exception all end at the
    /// environment variable named by the upper-cased key, e.g. "github_token" reads GITHUB_TOKEN.
    /// </summary>
    public static string? GetToken(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;

        try
        {
            if (CredRead(key, CRED_TYPE_GENERIC, 0, out var credPtr))
            {
                try
                {
                    var cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
                    // The blob size is in bytes at two per char, so a 10-byte blob yields 5 chars
                    // and an odd trailing byte is dropped by the integer division.
                    if (cred.CredentialBlobSize > 0 && cred.CredentialBlob != nint.Zero)
                    {
                        // CredentialBlob은 UTF-16LE (Unicode) — ANSI(UTF-8) 요청 시 한글 깨짐
                        return Marshal.PtrToStringUni(
                            cred.CredentialBlob,
                            (int)cred.CredentialBlobSize / 2);
                    }
                }
                finally { CredFree(credPtr); }
            }
        }
        catch (Exception ex) { LogService.Warn($"Windows Credential Manager 읽기 실패 ({key}): {ex.Message}"); }

        // 환경변수 폴백
        return Environment.GetEnvironmentVariable(key.ToUpperInvariant());
    }

    /// <summary>
    /// An empty key or token writes nothing, so this method can't store an empty value. A write
    /// failure is only logged with the Win32 error code, never thrown.
    /// </summary>
    public static void SetToken(string key, string token)
    {
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(token)) return;

        var blobBytes = Encoding.Unicode.GetBytes(token); // UTF-16LE, CredRead Unicode 방식과 일치
        var blobPtr = Marshal.AllocHGlobal(blobBytes.Length);
        var targetPtr = Marshal.StringToCoTaskMemUni(key);
        var userPtr = Marshal.StringToCoTaskMemUni(Environment.UserName);

        try
        {
            Marshal.Copy(blobBytes, 0, blobPtr, blobBytes.Length);

            // Fields left unset (flags, comment, timestamp, attributes, alias) stay zero.
            // CredentialBlobSize is the byte count that GetToken halves back into characters.
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = targetPtr,
                UserName = userPtr,
                CredentialBlobSize = (uint)blobBytes.Length,
                CredentialBlob = blobPtr,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
            };

            if (!CredWrite(ref cred, 0))
            {
                var err = Marshal.GetLastWin32Error();
                LogService.Error($"토큰 저장 실패: {key}, 오류 코드: {err}");
            }
            else
            {
                LogService.Info($"토큰 저장 완료: {key}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(blobPtr);
            Marshal.FreeCoTaskMem(targetPtr);
            Marshal.FreeCoTaskMem(userPtr);
        }
    }

    /// <summary>
    /// Returns CredDelete's result without consulting the environment, so a variable named by the
    /// upper-cased key still answers GetToken after deletion.
    /// </summary>
    public static bool DeleteToken(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        return CredDelete(key, CRED_TYPE_GENERIC, 0);
    }
}
