/*
 * Checks the self-update: ApplyAsync copies and then launches, VerifyExecutable checks size and
 * hash, and UpdateAsync stages only when the feed names a newer version, against a local HTTP
 * server.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace LantaVia.Tests;

public class LauncherUpdaterTests
{
    [Fact]
    public async Task ApplyPutsTheNewLauncherInPlaceThenLaunchesIt()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var source = Path.Combine(folder, "new.exe");
        var target = Path.Combine(folder, "LantaVia.exe");
        File.WriteAllText(source, "new launcher");
        File.WriteAllText(target, "old");
        string? launched = null;

        await LauncherUpdater.ApplyAsync(source, target, exe => launched = exe);

        Assert.Equal("new launcher", File.ReadAllText(target));
        Assert.Equal(target, launched);
    }

    [Fact]
    public void VerifyExecutableChecksSizeAndHash()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "LantaVia.exe");
        File.WriteAllText(file, "new launcher");
        // "new launcher" is 12 bytes in UTF-8, and the lowercase hash shows the comparison ignores
        // case.
        var hash = Convert.ToHexString(SHA256.HashData("new launcher"u8)).ToLowerInvariant();

        LauncherUpdater.VerifyExecutable(file, hash, "12");
        Assert.Throws<InvalidDataException>(() => LauncherUpdater.VerifyExecutable(file, hash, "13"));
        Assert.Throws<InvalidDataException>(() => LauncherUpdater.VerifyExecutable(file, new string('0', 64), "12"));
    }

    [Fact]
    public async Task UpdateStagesOnlyANewerLauncherAndRefusesOneThatDoesNotMatch()
    {
        // Port 0 makes the system pick a free port, which is released for HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        // Answers exactly one request, so each awaited Serve matches one download made by
        // UpdateAsync.
        async Task Serve(string body)
        {
            var context = await listener.GetContextAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
        var staging = Path.Combine(AppContext.BaseDirectory, "update");
        LauncherUpdater.CleanStaging(AppContext.BaseDirectory);

        // The task is started before Serve so that its feed request is waiting when the listener
        // answers.
        var same = LauncherUpdater.UpdateAsync(address + "feed.json");
        await Serve("""{"version": "1.0.0", "file": "LantaVia.exe", "sha256": "00", "size": 12}""");
        // 1.0.0 is expected not to exceed the launcher assembly's version, so nothing is
        // downloaded or staged.
        Assert.False(await same);
        Assert.False(Directory.Exists(staging));

        var newer = LauncherUpdater.UpdateAsync(address + "feed.json");
        await Serve("""{"version": "9.0.0", "file": "LantaVia.exe", "sha256": "00", "size": 12}""");
        await Serve("new launcher");
        // The sha256 "00" cannot match, so verification throws after the download has been written
        // into the staging folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => newer);
        Assert.True(Directory.Exists(staging));

        LauncherUpdater.CleanStaging(AppContext.BaseDirectory);
        Assert.False(Directory.Exists(staging));
    }
}
