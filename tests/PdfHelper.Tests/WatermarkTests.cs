using Xunit;

namespace SolvaLio.PdfHelper.Tests
{
    /// <summary>水印页码范围交给 qpdf --to 之前的规整：开口的一端写全，"8-" 到最后一页。</summary>
    public class WatermarkTests
    {
        /// <summary>
        /// An open start becomes 1 and an open end becomes z. Full-width commas and dashes are
        /// accepted and blank items are dropped. "全部", a lone "-", an empty string, or any
        /// non-numeric item gives null.
        /// </summary>
        [Theory]
        [InlineData("1-3,5,8-", "1-3,5,8-z")]
        [InlineData("-3", "1-3")]
        [InlineData("8-,10", "8-z,10")]
        [InlineData(" ,3-5， 7,", "3-5,7")]
        [InlineData("2－4", "2-4")]
        [InlineData("全部", null)]
        [InlineData("-", null)]
        [InlineData("", null)]
        [InlineData("1,a", null)]
        public void NormalizeRange_Forms(string raw, string expected)
        {
            Assert.Equal(expected, PdfWatermark.NormalizeRange(raw));
        }
    }
}
