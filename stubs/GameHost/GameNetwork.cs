/*
 * The game's networking as GameHost runs it. A host starts the server with its own client once the
 * world is built (port 0 is single player; --password makes it ask for one). A joining player
 * connects from the main menu through the game's NetworkMinder with the connecting screen showing,
 * types --password into the password menu when asked and becomes ready once the world is loaded.
 * Messages move once a frame on the main thread over the loopback transport; while networked,
 * frames are paced to 90 a second so both processes share one clock, and it prints each change of a
 * menu's version status text, of a player's drawn pose (every half second: body yaw, look, hands
 * in body space, gestures, held prop) and of a flying prop's release.
 */
using System.Diagnostics;
using Mirror;
using Mirror.Authenticators;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static GameHost.Printing;

namespace GameHost;

internal static class GameNetwork
{
    private const double FrameSeconds = 1.0 / 90.0;
    private static readonly Stopwatch clock = new();
    private static double nextFrame;
    private static bool started;
    private static int joinPort, frame;
    private static string? password;
    private static ConnectingMenu? connectingMenu;
    private static Button? submit;

    public static void Connect(HostOptions options)
    {
        if(options.JoinPort <= 0) return;
        (joinPort, password) = (options.JoinPort, options.Password);
        var manager = MainMenuManager.instance;
        var connecting = MenuScene.Rect("ConnectingMenu", MenuScene.CanvasAt("ConnectingCanvas", manager.transform, 5).transform, 0, 0, 1920, 1080);
        connectingMenu = connecting.AddComponent<ConnectingMenu>();
        MenuScene.TextAt("Title", connecting.transform, "CONNECTING...", 0, 0, 800, 100);
        MenuScene.ButtonAt("CancelButton", connecting.transform, "CANCEL", 0, -300, 300, 80);
        var passwordMenu = manager.passwordMenu.gameObject;
        var field = passwordMenu.GetComponentInChildren<MultiPlatformInputField>(true);
        submit = MenuScene.ButtonAt("SubmitButton", passwordMenu.transform, "SUBMIT", 0, -150, 300, 80, "PasswordMenu", () =>
        {
            passwordMenu.SetActive(false);
            HouseAuthenticator.SubmitPassword(field.text);
        });
        clock.Start();
        NetworkMinder.JoinGame(joinPort);
    }

    public static void Start(HostOptions options)
    {
        started = true;
        if(joinPort > 0)
        {
            if(NetworkClient.connection is { isAuthenticated: true } && !NetworkClient.ready) NetworkClient.Ready();
            return;
        }
        HouseAuthenticator.serverPassword = options.Password;
        LoopbackTransport.Host(options.HostPort);
        if(options.HostPort > 0) clock.Start();
    }

    public static void Poll()
    {
        if(!started && joinPort == 0) return;
        if(clock.IsRunning)
        {
            var wait = nextFrame - clock.Elapsed.TotalSeconds;
            if(wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            nextFrame = Math.Max(nextFrame, clock.Elapsed.TotalSeconds) + FrameSeconds;
        }
        var passwordMenu = MainMenuManager.instance != null ? MainMenuManager.instance.passwordMenu : null;
        foreach(var menu in new MonoBehaviour?[] { connectingMenu, passwordMenu })
        {
            var status = menu != null ? menu.transform.Find("BigWalkVR Host Version") : null;
            if(status != null) Changed(menu!.name, $"{menu.name} shows \"{status.GetComponent<TMP_Text>().text}\"");
        }
        if(password != null && passwordMenu != null && passwordMenu.gameObject.activeInHierarchy)
        {
            passwordMenu.GetComponentInChildren<MultiPlatformInputField>().text = password;
            password = null;
            submit!.onClick.Invoke();
        }
        LoopbackTransport.Poll();
        if(clock.IsRunning && ++frame % 45 == 0) Report();
    }

    public static void Stop()
    {
        if(started || joinPort > 0) LoopbackTransport.Shutdown();
        started = false;
        joinPort = 0;
    }

    private static void Report()
    {
        foreach(var player in PlayerCharacter.allPlayerCharacters.Where(player => player != null))
        {
            var (body, head, gestures) = (player.kernal, player.cameraTransform.eulerAngles, player.gestures);
            string Hand(LimbSpline arm) => Vector(body.InverseTransformPoint(arm.endTransform.position));
            Changed(player.name, FormattableString.Invariant(
                $"{(player.isLocalPlayer ? "local" : "remote")} {player.name} netId {player.netId}: body yaw {Signed(body.eulerAngles.y):F0}, looking pitch {Signed(head.x):F0} yaw {Signed(head.y):F0}, ") +
                $"left hand {Hand(player.arms.leftArmLimbSpline)}, right hand {Hand(player.arms.rightArmLimbSpline)}, " +
                $"wave {gestures.leftWave}/{gestures.rightWave}, point {gestures.leftPoint}/{gestures.rightPoint}, " +
                $"holding {(player.hands.heldProp != null ? player.hands.heldProp.name : "nothing")}");
        }
        foreach(var prop in Prop.allProps.Where(prop => prop != null && !prop.rb.isKinematic && prop.rb.linearVelocity != Vector3.zero))
            Changed(prop.name, $"{prop.name} released at {Vector(prop.rb.position)} moving {Vector(prop.rb.linearVelocity)} spinning {Vector(prop.rb.angularVelocity)}");
    }
}
