using System.Diagnostics;
using FennoNex.Services.GeometryCheck;
using Rhino;
using Rhino.PlugIns;

namespace FennoNex.Tests;

/// <summary>
/// Starts what the plug-in needs, as the README's commands do: the stand-in server (built with the
/// solution), stubs/bin first on PATH, and a data folder of the run's own for the token cache and
/// logs; then loads the plug-in through the Rhino stand-in, once for all tests.
/// </summary>
public sealed class PluginFixture : IDisposable
{
  public const string ServerUrl = "http://127.0.0.1:5077";
  readonly Process _server;

  public PluginFixture()
  {
    var root = AppContext.BaseDirectory;
    while (!Directory.Exists(Path.Combine(root, "stubs", "Server"))) root = Path.GetDirectoryName(root)!;
    Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("fennonex-tests-").FullName);

    var serverDll = Directory.GetFiles(Path.Combine(root, "stubs", "Server", "bin"), "FennoNex.StandInServer.dll", SearchOption.AllDirectories)
      .OrderByDescending(File.GetLastWriteTimeUtc).First();
    _server = Process.Start(new ProcessStartInfo("dotnet", [serverDll, "--urls", ServerUrl])
    {
      WorkingDirectory = Path.GetDirectoryName(serverDll)!,
      RedirectStandardOutput = true,
    })!;
    _server.OutputDataReceived += (_, e) => ServerLines.Enqueue(e.Data ?? "");
    _server.BeginOutputReadLine();
    using var http = new HttpClient();
    for (int i = 0; ; i++)
    {
      try
      {
        http.GetStringAsync(ServerUrl + "/.well-known/openid-configuration").GetAwaiter().GetResult();
        break;
      }
      catch (HttpRequestException) when (i < 100)
      {
        Thread.Sleep(200);
      }
    }

    FennoNex.Stubs.WpfMetadata.Register();
    if (_server.HasExited)
      throw new InvalidOperationException("The stand-in server did not start; is port 5077 taken?");
    GeometryCheckService.PollInterval = TimeSpan.FromMilliseconds(50);
    PlugIn.LoadPlugIn(typeof(FennoNexPlugin));
    RhinoDoc.Create(null);
  }

  /// <summary>What the server printed, a line a request.</summary>
  public System.Collections.Concurrent.ConcurrentQueue<string> ServerLines { get; } = new();

  public void Dispose()
  {
    try
    {
      PlugIn.ShutdownPlugIns();
    }
    finally
    {
      _server.Kill();
      _server.WaitForExit();
    }
  }
}

[CollectionDefinition("Plugin", DisableParallelization = true)]
public class PluginCollection : ICollectionFixture<PluginFixture>;
