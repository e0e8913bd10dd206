using Cine.Core.Generic;

namespace Cine.Tests;

public class FileNameDateTests
{
    private static readonly DateOnly Today = new(2026, 12, 15);

    [Theory]
    [InlineData("IMG_20240315_143000.jpg", 2024, 3, 15)]
    [InlineData("echo 2024-3-5.mp4", 2024, 3, 5)]
    [InlineData("検査 2023年11月2日.avi", 2023, 11, 2)]
    public void ReadsTheDateInAName(string name, int y, int m, int d) =>
        Assert.Equal(new DateOnly(y, m, d), FileNameDate.Parse(name, Today));

    [Theory]
    [InlineData("20240315_20240316.mp4")]   // two different dates
    [InlineData("2024-03_05.mp4")]          // separators differ
    [InlineData("20240315256000.mp4")]      // impossible time drops the run
    [InlineData("20300101.mp4")]            // after next year
    [InlineData("clip.mp4")]
    [InlineData("IMG_２０２４０３１５１４３０.jpg")] // full-width digits are not read
    public void RefusesWhatIsNotOneDate(string name) => Assert.Null(FileNameDate.Parse(name, Today));
}
