using System.Globalization;
using System.Numerics;

namespace Cine.Core.Data;

/// <summary>
/// 汎用登録で使う UID の生成。
/// GUID を符号なし整数として読み、「2.25.」に続けた UID にする。
/// </summary>
public static class GenericUid
{
    public static string New()
    {
        var bytes = Guid.NewGuid().ToByteArray();
        // The GUID bytes are read as unsigned little-endian, so the number is never negative and
        // no minus sign enters the UID.
        var n = new BigInteger(bytes, isUnsigned: true, isBigEndian: false);
        return "2.25." + n.ToString(CultureInfo.InvariantCulture);
    }
}
