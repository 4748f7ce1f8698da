/*
 * Protect and Unprotect wrap the Windows DPAPI calls CryptProtectData and CryptUnprotectData, both
 * through Run. Run copies the input and the required purpose into unmanaged buffers and calls the
 * native function with UI prompts forbidden. It copies the result into a managed array, then wipes
 * and frees the native buffers in a finally block.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace LorleNia.Windows.Phone.Platform;

/// <summary>
/// Current-user Windows Data Protection, kept outside UI code.
/// </summary>
internal static class CurrentUserDpapi
{
    /// <remarks>Non-empty by contract; passed as CryptProtectData's optional entropy, so a blob only unprotects with the same purpose.</remarks>
    public static byte[] Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> purpose) =>
        Run(plaintext, purpose, protect: true);

    /// <summary>
    /// Succeeds only with the same purpose bytes that were passed to Protect.
    /// </summary>
    public static byte[] Unprotect(ReadOnlySpan<byte> blob, ReadOnlySpan<byte> purpose) =>
        Run(blob, purpose, protect: false);

    private static unsafe byte[] Run(ReadOnlySpan<byte> input, ReadOnlySpan<byte> purpose, bool protect)
    {
        // An empty purpose often surfaces as a generic failure; reject it locally.
        if (purpose.IsEmpty)
        {
            throw new ArgumentException("A DPAPI purpose is required.", nameof(purpose));
        }

        // Allocates at least one byte, so an empty input still has a buffer; cbData still records
        // 0.
        IntPtr inputPointer = Marshal.AllocHGlobal(Math.Max(1, input.Length));
        IntPtr purposePointer = Marshal.AllocHGlobal(purpose.Length);
        // Starts zeroed so the finally block frees nothing if the native call never filled it.
        PhonePlatformNative.DATA_BLOB output = default;
        try
        {
            input.CopyTo(new Span<byte>((void*)inputPointer, input.Length));
            purpose.CopyTo(new Span<byte>((void*)purposePointer, purpose.Length));
            var inputBlob = new PhonePlatformNative.DATA_BLOB { cbData = input.Length, pbData = inputPointer };
            var purposeBlob = new PhonePlatformNative.DATA_BLOB { cbData = purpose.Length, pbData = purposePointer };
            bool ok = protect
                ? PhonePlatformNative.CryptProtectData(
                    ref inputBlob, IntPtr.Zero, ref purposeBlob, IntPtr.Zero, IntPtr.Zero,
                    PhonePlatformNative.CryptProtectUiForbidden, out output)
                : PhonePlatformNative.CryptUnprotectData(
                    ref inputBlob, IntPtr.Zero, ref purposeBlob, IntPtr.Zero, IntPtr.Zero,
                    PhonePlatformNative.CryptProtectUiForbidden, out output);
            // On failure, output is left for the finally block, which skips it while pbData is
            // zero.
            if (!ok)
            {
                throw new CryptographicException(Marshal.GetLastPInvokeError());
            }

            // Checks the native buffer before a span is built over it: a negative length, or a
            // non-zero length with a null pointer, is refused.
            if (output.cbData < 0 || (output.cbData > 0 && output.pbData == IntPtr.Zero))
            {
                throw new CryptographicException("DPAPI returned an invalid buffer.");
            }

            // The bytes are copied out here because the finally block clears and frees the native
            // buffer before the caller sees the result.
            ReadOnlySpan<byte> result = new((void*)output.pbData, output.cbData);
            return result.ToArray();
        }
        finally
        {
            // DPAPI allocates its output with LocalAlloc, so it is zeroed and then released with
            // LocalFree.
            if (output.pbData != IntPtr.Zero)
            {
                new Span<byte>((void*)output.pbData, output.cbData).Clear();
                PhonePlatformNative.LocalFree(output.pbData);
            }

            // Wipes the plaintext or blob copy before the buffer is returned to the heap.
            new Span<byte>((void*)inputPointer, input.Length).Clear();
            Marshal.FreeHGlobal(inputPointer);
            Marshal.FreeHGlobal(purposePointer);
        }
    }
}
