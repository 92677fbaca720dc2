namespace PazarKarPro.Tests;

public class IskeletTesti
{
    [Fact]
    public void Calisir() => Assert.True(true);
}
