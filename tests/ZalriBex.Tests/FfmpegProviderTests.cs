using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZalriBex.Tests
{
    public class FfmpegProviderTests
    {
        [Fact]
        public void UsesAnFfmpegBesideTheProgramOrReportsNone()
        {
            var beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
            var log = new List<string>();
            Assert.Null(FfmpegProvider.EnsureFfmpeg(log.Add));
            Assert.Contains(log, l => l.Contains("实时预览不可用"));

            File.WriteAllText(beside, "");
            try { Assert.Equal(beside, FfmpegProvider.EnsureFfmpeg(log.Add)); }
            finally { File.Delete(beside); }
        }
    }
}
