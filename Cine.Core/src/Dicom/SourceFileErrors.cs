/*
 * Decides whether an exception, or any exception in its InnerException chain, means the data file
 * or its location could not be reached, judged by exception type or by the Win32 error code
 * carried in an IOException's HResult.
 */
using System.IO;

namespace Cine.Core.Dicom;

/// <summary>
/// データを読もうとしたときに出る例外を、原因で分類します。
/// </summary>
/// <remarks>
/// ファイルが無いのは、データの保管先が接続されていないなどで、
/// 開き直せば直ることがあります。それに対し別形式のファイルを開いたのなら
/// 案内が違います。そのため両者を区別します。
///
/// Win32 のエラーコードでも確かめるのは、それらが次の型ではなく
/// <see cref="IOException"/> のまま渡ってくることがあるからです。
/// </remarks>
public static class SourceFileErrors
{
    /// <summary>
    /// Win32 error codes, compared with the low 16 bits of HResult below.
    /// </summary>
    const int ErrorFileNotFound = 2;
    const int ErrorPathNotFound = 3;
    const int ErrorInvalidDrive = 15;
    const int ErrorNotReady = 21;
    const int ErrorBadNetPath = 53;
    const int ErrorNetNameDeleted = 64;
    const int ErrorBadNetName = 67;
    // ERROR_DEVICE_NOT_CONNECTED
    const int ErrorDeviceNotConnected = 1167;

    /// <summary>
    /// 例外とその InnerException の鎖のうち、少なくとも1つの原因が
    /// データファイルを見つけられないことであれば true を返します。
    /// </summary>
    public static bool IsMissingFile(Exception error)
    {
        // Walks the whole chain and returns on the first match, so an outer exception of any type
        // still counts if some inner one matches.
        for (Exception? current = error; current != null; current = current.InnerException)
        {
            if (current is FileNotFoundException
                || current is DirectoryNotFoundException
                || current is DriveNotFoundException)
            {
                return true;
            }

            if (current is IOException io)
            {
                // The low 16 bits of an HResult built from a Win32 error hold that code:
                // 0x80070035 masked with 0xFFFF is 0x35, i.e. 53, which returns true.
                switch (io.HResult & 0xFFFF)
                {
                    case ErrorFileNotFound:
                    case ErrorPathNotFound:
                    case ErrorInvalidDrive:
                    case ErrorNotReady:
                    case ErrorBadNetPath:
                    case ErrorNetNameDeleted:
                    case ErrorBadNetName:
                    case ErrorDeviceNotConnected:
                        return true;
                }
            }
        }
        return false;
    }
}
