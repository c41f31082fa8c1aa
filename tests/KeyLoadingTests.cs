/*
 * Runs the shared controller's key-loading calls against local key servers started as mono
 * processes, and checks their return codes and callback events. KeyServers starts a normal server
 * on port 18910 and a refusing one on 18911 before the tests, and kills both afterwards. useServer
 * repoints the static legacy and symmetric URLs, so each call uses whichever port was set last.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IDTechSDK;
using Xunit;

/// <summary>The key server stand-in on 127.0.0.1:18910, and a refusing one on 18911.</summary>
public class KeyServers : IDisposable
{
    readonly Process[] servers;

    public KeyServers()
    {
        string exe = Path.Combine(Path.GetDirectoryName(typeof(KeyServers).Assembly.Location), "RKIServer.exe");
        servers = new[] { Process.Start("mono", exe + " 18910"), Process.Start("mono", exe + " 18911 --refuse") };
        // Gives both servers time to start listening before the first request, since nothing
        // checks that they are ready.
        Thread.Sleep(1500);
    }

    public void Dispose()
    {
        foreach (Process server in servers)
            server.Kill();
    }
}

[Collection("reader")]
public class KeyLoadingTests : IClassFixture<KeyServers>
{
    readonly Reader reader;

    public KeyLoadingTests(Reader reader, KeyServers servers)
    {
        this.reader = reader;
        reader.Connect();
    }

    static void useServer(int port)
    {
        IDT_Device.RKI_LEGACY_URL = "http://127.0.0.1:" + port + "/RKS_WebService/rest/rki/";
        IDT_Device.RKI_URL = "http://127.0.0.1:" + port + "/RKS_WebService/rest/rki/symmetric";
    }

    [Fact]
    public void LegacyKeyLoading_SucceedsWithTheServerAndFailsWhenRefusedOrStopped()
    {
        useServer(18910);
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.device_startRKI());
        useServer(18911);
        Assert.Equal((RETURN_CODE)0x1303, IDT_KioskIII.SharedController.device_startRKI());
        // No server listens on 18912, so this checks the code for an unreachable server rather
        // than a refusing one.
        useServer(18912);
        Assert.Equal(RETURN_CODE.RKI_INTERNAL_RKI_FAILURE, IDT_KioskIII.SharedController.device_startRKI());
    }

    [Fact]
    public void SymmetricKeyLoading_ReportsStartAndFinishAndTheFailureWhenRefused()
    {
        useServer(18910);
        Assert.Equal(RETURN_CODE.RETURN_CODE_SUCCESS, IDT_KioskIII.SharedController.device_SymmetricRKI());
        Assert.NotNull(reader.WaitFor(DeviceState.FIRMWARE_UPDATE_VP3300_RKI, 5000, RETURN_CODE.VP3300_RKI_START));
        Assert.NotNull(reader.WaitFor(DeviceState.FIRMWARE_UPDATE_VP3300_RKI, 10000, RETURN_CODE.VP3300_RKI_UPDATE_FINISHED));
        // The symmetric call reports through callback events, so the start and finish events are
        // dropped before the refused run is checked.
        reader.ClearEvents();
        useServer(18911);
        IDT_KioskIII.SharedController.device_SymmetricRKI();
        Assert.NotNull(reader.WaitFor(DeviceState.FIRMWARE_UPDATE_VP3300_RKI, 10000, RETURN_CODE.RKI_INTERNAL_RKI_FAILURE));
        Assert.Null(reader.WaitFor(DeviceState.FIRMWARE_UPDATE_VP3300_RKI, 500, RETURN_CODE.RKI_INTERNAL_RKI_SUCCESS));
    }
}
