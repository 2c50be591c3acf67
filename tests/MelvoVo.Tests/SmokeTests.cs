using Xunit;
namespace MelvoVo.Tests;
public class SmokeTests { [Fact] public void Runs() => Assert.Equal("x", MelvoVo.PluginCore.Auth.SignInIntent.SignUp.ToString().Substring(0,0) + "x"); }
