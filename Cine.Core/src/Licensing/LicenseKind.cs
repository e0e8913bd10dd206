namespace Cine.Core.Licensing;

/// <summary>
/// ライセンスの種類（券種）。値は <c>codes.bin</c> に 1 バイトで刻むので変えない。
/// </summary>
public enum LicenseKind : byte
{
    Ticket30 = 1,
    Ticket365 = 2,
    Tester = 3,
    Demo = 4,
}
