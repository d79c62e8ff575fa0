using Xunit;

// The game loads the mod, which reads its options and says whether it is on.
public class StartTests {
  [Fact]
  public void LoadSaysWhetherItIsOn() {
    Assert.Contains("[WallVision] occluded characters ready (on)", Start.Run(Scenes.Example(), "{}").Output);
    Start off = Start.Run(Scenes.Example(), "{\"ShowCovered\": false}");
    Assert.Contains("[WallVision] occluded characters ready (off)", off.Output);
    Assert.Contains("occluded characters ready (off)", off.Log);
  }
}
