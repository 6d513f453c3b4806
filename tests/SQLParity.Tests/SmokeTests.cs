using SQLParity.Core.Util;
using Xunit;

namespace SQLParity.Tests;

public class SmokeTests
{
    [Fact]
    public void Quotes() => Assert.Equal("[a]]b]", SqlText.Id("a]b"));
}
