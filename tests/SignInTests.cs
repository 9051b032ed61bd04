using FennoNex.ViewModel;
using Rhino;

namespace FennoNex.Tests;

[Collection("Plugin")]
public class SignInTests(PluginFixture fixture)
{
  [Fact]
  public async Task LoginFindsOrCreatesTheUserAndSignsIn()
  {
    RhinoDoc.Create(null);
    var vm = new MainViewModel();
    await vm.Init();
    await vm.LoginCommand.ExecuteAsync(null);
    Assert.True(vm.IsAuthenticated, string.Join("\n", fixture.ServerLines));
    Assert.Equal("user@example.com", vm.UserEmail);
  }
}
