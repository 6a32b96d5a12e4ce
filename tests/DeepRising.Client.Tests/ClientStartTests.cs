using System.Diagnostics;
using System.Text.RegularExpressions;
using DeepRising.Example;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DeepRising.Client.Tests;

public class ClientStartTests
{
    // A server as the example starts it (its own process) and the client joining it as the example does: the player
    // picks a bait they carry, and the client's bait slot shows what the server then says is on the hook.
    [Fact]
    public void The_bait_slot_shows_what_the_server_says_is_on_the_hook()
    {
        string dir = Directory.CreateTempSubdirectory("deeprising-client").FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "DeepRising.Example.dll"), "server", "--dir", Path.Combine(dir, "server"), "--port", "0" })
            start.ArgumentList.Add(arg);
        using Process server = Process.Start(start);
        using var stop = new CancellationTokenSource();
        Thread frames = null;
        try
        {
            ushort port = 0;
            for (string line; port == 0 && (line = server.StandardOutput.ReadLine()) != null;)
                if (Regex.Match(line, @"players join on 127\.0\.0\.1:(\d+)") is { Success: true } found) port = ushort.Parse(found.Groups[1].Value);
            _ = server.StandardOutput.ReadToEndAsync();

            var client = new ClientHost();
            client.Start(Path.Combine(dir, "client"));
            client.Join("127.0.0.1", port);
            frames = new Thread(() => client.Run(stop.Token));
            frames.Start();
            var chat = client.Do(() => client.World.GetExistingSystemManaged<ClientChatSystem>());
            Until(() => client.Do(() => chat.Shown.Contains("DeepRising 0.1.0 is active on this server.")));

            server.StandardInput.WriteLine(".fish give Angler1 FatGoby 3");
            client.Do(() => chat.Say(".fish bait goby"));
            Until(() => client.Do(() =>
            {
                Transform slot = GameObject.Find("BottomBarCanvas/DeepRisingBaitSlot").transform;
                Image icon = slot.Find("Background/Icon").GetComponent<Image>();
                return icon.gameObject.activeSelf && icon.sprite?.name == "Icon_Item_Ingredient_Fish_FatGoby_T01"
                    && slot.Find("CountText").GetComponent<TextMeshProUGUI>().text == "3";
            }));
        }
        finally
        {
            stop.Cancel();
            frames?.Join();
            server.StandardInput.WriteLine("quit");
            if (!server.WaitForExit(10000)) server.Kill();
        }
    }

    private static void Until(Func<bool> done)
    {
        var waited = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            Thread.Sleep(50);
        }
    }
}
