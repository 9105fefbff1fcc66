using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts a fresh game at MainMenuScene, signed in as "Host", with its own PlayerPrefs file.
public abstract class GameTest : IDisposable
{
    /// <summary>
    /// A temp file per test keeps saved settings from leaking between tests. The engine's state is
    /// static, which is why parallel runs are off.
    /// </summary>
    protected readonly string prefsPath = Path.GetTempFileName();

    protected GameTest()
    {
        Example.Start("Host", prefsPath);
    }

    public void Dispose() => File.Delete(prefsPath);

    // The commands as a user types them into the example; returns what they printed.
    protected static string Do(params string[] commands)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // The console is restored even when a command throws, so later output is not captured by
        // this writer.
        try { foreach (string command in commands) Example.Run(command); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    protected static void HostLobby() => Do("click playButton", "type passwordInputField_Create 1234", "click createLobbyButton");

    protected static T Get<T>(string name, int n = 1) => Example.Find(name, n).GetComponent<T>();

    protected static string Text(string name) => Get<TextMeshProUGUI>(name).text;

    protected static string[] Children(string parent) => Children(Example.Find(parent).transform);

    // The texts under a panel, one a child: card names or chat lines.
    protected static string[] Children(Transform parent) =>
        Enumerable.Range(0, parent.childCount)
            .Select(i => parent.GetChild(i))
            .Select(child => (child.GetComponent<TextMeshProUGUI>() ?? child.GetChild(0).GetComponent<TextMeshProUGUI>()).text)
            .ToArray();

    // The position of a player's card on screen, as `click muteButton N` counts it.
    protected static int CardOf(string player)
    {
        // Cards are counted from 1 in screen order.
        for (int n = 1; ; n++) if (Get<TextMeshProUGUI>("nameText", n).text == player) return n;
    }
}
