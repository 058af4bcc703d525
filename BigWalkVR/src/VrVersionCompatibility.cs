/*
 * Lets a modded client learn which mod version the host runs. The host appends a bracketed marker
 * to its authentication response, and the client strips that marker off before the game's own
 * handler reads the message. Install hooks Mirror's generated serializer for that response, the
 * client's response handler, the join, connect and disconnect paths, and two menus. Shared static
 * state (the host version, a received flag and two cached labels) is cleared on each join, connect
 * or disconnect and filled when a response arrives. It is then shown as a colored status line on
 * the connecting and password screens.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using Mirror.Authenticators;
using TMPro;
using UnityEngine;

namespace BigWalkVR;

internal static class VrVersionCompatibility
{
    private const string MarkerPrefix = "[BWVR:";
    private const byte Authenticated = 100;
    private const byte PasswordRequired = 150;

    private static TMP_Text? passwordStatus;
    private static TMP_Text? connectingStatus;
    private static string? hostVersion;
    private static bool responseReceived;

    internal static void Install(Harmony harmony)
    {
        // Insert the host marker before Mirror writes the response.
        MethodInfo serialize = AccessTools.GetDeclaredMethods(typeof(HouseAuthenticator).Assembly
            .GetType("Mirror.GeneratedNetworkCode")!)
            .Single(method =>
            {
                ParameterInfo[] parameters = method.GetParameters();
                // The serializer is found by its signature: a void method taking a NetworkWriter
                // and an AuthResponseMessage. Single throws if zero or several methods match, so
                // Install fails instead of patching the wrong method.
                return method.ReturnType == typeof(void) && parameters.Length == 2 &&
                    parameters[0].ParameterType == typeof(NetworkWriter) &&
                    parameters[1].ParameterType == typeof(HouseAuthenticator.AuthResponseMessage);
            });
        // A prefix runs before serialization, so the edited message is what goes onto the wire.
        harmony.Patch(serialize, prefix: new HarmonyMethod(
            typeof(VrVersionCompatibility), nameof(AttachHostVersion)));
        // A prefix on the client handler removes the marker before the original handler reads the
        // message.
        harmony.Patch(AccessTools.Method(typeof(HouseAuthenticator), "OnAuthResponseMessage",
            new[] { typeof(HouseAuthenticator.AuthResponseMessage) }), prefix: new HarmonyMethod(
            typeof(VrVersionCompatibility), nameof(ReceiveHostVersion)));
        // Both join paths clear the state so a previous host's version is not shown for a new
        // connection.
        harmony.Patch(AccessTools.Method(typeof(NetworkMinder), nameof(NetworkMinder.JoinGame)), prefix: new HarmonyMethod(
            typeof(VrVersionCompatibility), nameof(ResetConnection)));
        harmony.Patch(AccessTools.Method(typeof(NetworkMinder), nameof(NetworkMinder.SetTransportAndConnect)), prefix: new HarmonyMethod(
            typeof(VrVersionCompatibility), nameof(ResetConnection)));
        harmony.Patch(AccessTools.Method(typeof(NetworkClient), "OnTransportDisconnected"), postfix: new HarmonyMethod(
            typeof(VrVersionCompatibility), nameof(ResetConnection)));
        // The Update postfix runs every frame, so the label is created once and then only
        // refreshed.
        harmony.Patch(AccessTools.Method(typeof(ConnectingMenu), "Update"), postfix: new HarmonyMethod(
            typeof(VrVersionCompatibility), nameof(UpdateConnectingScreen)));
        harmony.Patch(AccessTools.Method(typeof(MainMenuManager), nameof(MainMenuManager.ShowPasswordMenu)), postfix: new HarmonyMethod(
            typeof(VrVersionCompatibility), nameof(UpdatePasswordScreen)));
    }

    private static void AttachHostVersion(ref HouseAuthenticator.AuthResponseMessage value)
    {
        // The && binds tighter than ||, so this returns unless this is a server and the code is
        // one of the two allowed ones. Any other response is left untouched.
        if (!NetworkServer.active || value.code != Authenticated && value.code != PasswordRequired) return;

        // Piggyback on the existing Authenticated and Password Required responses without changing their meaning or Mirror's reader.
        value.message = (value.message ?? string.Empty) + MarkerPrefix + BigWalkVrPlugin.Version + "]";
    }

    private static void ReceiveHostVersion(ref HouseAuthenticator.AuthResponseMessage msg)
    {
        string text = msg.message ?? string.Empty;
        // LastIndexOf picks the marker appended last, at the end of the message.
        int markerStart = text.LastIndexOf(MarkerPrefix, StringComparison.Ordinal);
        if (markerStart >= 0 && text.EndsWith("]", StringComparison.Ordinal))
        {
            int valueStart = markerStart + MarkerPrefix.Length;
            // Example: "Welcome[BWVR:1.2.0]" has 19 characters and markerStart is 7, so valueStart
            // is 13. The value is the 5 characters "1.2.0", and the message becomes "Welcome".
            string value = text.Substring(valueStart, text.Length - valueStart - 1);
            // A value longer than 32 characters or one that does not parse is dropped, so
            // hostVersion stays null, but the marker is still stripped.
            if (value.Length <= 32 && Version.TryParse(value, out _)) hostVersion = value;
            msg.message = text.Substring(0, markerStart);
        }

        // This is set even when no marker was found, so the status moves from "checking" to "not
        // detected".
        responseReceived = true;
        string status = GetStatusText();
        VrLog.Info(hostVersion == null
            ? "Host Big Walk VR mod not detected."
            : $"Host Big Walk VR {hostVersion}; local version {BigWalkVrPlugin.Version}.");
        SetStatusText(passwordStatus, status);
        SetStatusText(connectingStatus, status);
    }

    private static void ResetConnection()
    {
        hostVersion = null;
        responseReceived = false;
        SetStatusText(passwordStatus, GetStatusText());
        SetStatusText(connectingStatus, GetStatusText());
    }

    private static void UpdateConnectingScreen(ConnectingMenu __instance)
    {
        connectingStatus = GetOrCreateStatus(__instance.gameObject, connectingStatus, -90f);
        SetStatusText(connectingStatus, GetStatusText());
    }

    private static void UpdatePasswordScreen()
    {
        passwordStatus = GetOrCreateStatus(MainMenuManager.instance.passwordMenu.gameObject, passwordStatus, 150f);
        SetStatusText(passwordStatus, GetStatusText());
    }

    private static TMP_Text GetOrCreateStatus(GameObject menu, TMP_Text? current, float y)
    {
        // The cached label is reused only while it is still a child of this menu, which covers the
        // case where the menu object has been replaced.
        if (current != null && current.transform.parent == menu.transform) return current;

        // Looking the label up by name keeps a second copy from being added when the cache has
        // been lost.
        Transform? existing = menu.transform.Find("BigWalkVR Host Version");
        if (existing != null) return existing.GetComponent<TMP_Text>();

        // The label clones a button's text so it matches the menu's font. First throws if neither
        // button text exists.
        GameObject source = menu.GetComponentsInChildren<TMP_Text>(true)
            .First(text => text.transform.parent.name == "SubmitButton" ||
                text.transform.parent.name == "CancelButton").gameObject;
        GameObject clone = UnityEngine.Object.Instantiate(source, menu.transform, false);
        clone.name = "BigWalkVR Host Version";

        // Localization is turned off so it cannot overwrite the status text.
        LocalizedText? localized = clone.GetComponent<LocalizedText>();
        if (localized != null) localized.enabled = false;

        TMP_Text text = clone.GetComponent<TMP_Text>();
        text.fontSize = 24;
        text.enableAutoSizing = false;
        text.enableWordWrapping = false;
        text.alignment = TextAlignmentOptions.Center;
        text.richText = true;

        RectTransform rect = text.rectTransform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // The y value is an offset from the menu's center: -90 on the connecting screen and 150 on
        // the password screen.
        rect.anchoredPosition = new Vector2(0f, y);
        rect.sizeDelta = new Vector2(900f, 35f);

        return text;
    }

    private static string GetStatusText()
    {
        string local = $"<color=#285F8F>Client v{BigWalkVrPlugin.Version}</color>";
        if (!responseReceived) return $"Big Walk VR versions:  {local}  |  <color=#6B4E8A>Host checking...</color>";
        if (hostVersion == null) return $"Big Walk VR versions:  {local}  |  <color=#6B4E8A>Host not detected</color>  |  <color=#9A5700>Sync may be limited</color>";

        string host = $"<color=#6B4E8A>Host v{hostVersion}</color>";
        // Example: client 1.2.0 against host 1.3.0 gives a negative comparison, which reports
        // "Client is outdated".
        int comparison = Version.Parse(BigWalkVrPlugin.Version).CompareTo(Version.Parse(hostVersion));
        if (comparison == 0) return $"Big Walk VR versions:  {local}  |  {host}  |  <color=#2E7D32>Versions match</color>";
        return $"Big Walk VR versions:  {local}  |  {host}  |  <color=#9A5700>{(comparison < 0 ? "Client" : "Host")} is outdated</color>";
    }

    private static void SetStatusText(TMP_Text? status, string text)
    {
        // Either label may not exist yet when a response or reset arrives, so a null label is
        // skipped.
        if (status != null) status.text = text;
    }
}
