/*
 * Starts Unity's XR display and input subsystems without XR Management, from the first descriptor
 * of each kind that the XR provider plugin (XRSDKOpenVR) registered. Initialize throws when either
 * kind is missing; Shutdown stops and destroys whatever was started, so it is safe after a partial
 * start and when called twice. Initialize undoes its own half start before rethrowing.
 */
using System;
using UnityEngine;
using UnityEngine.XR;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

namespace BigWalkVR;

internal sealed class UnityXrRuntime
{
    private XRInputSubsystem? input;

    internal XRDisplaySubsystem? Display { get; private set; }

    internal void Initialize()
    {
        var displays = new Il2CppCollections.List<XRDisplaySubsystemDescriptor>();
        SubsystemManager.GetSubsystemDescriptors(displays);
        if (displays.Count == 0)
            throw new InvalidOperationException("No Unity XR display subsystem is registered.");
        var inputs = new Il2CppCollections.List<XRInputSubsystemDescriptor>();
        SubsystemManager.GetSubsystemDescriptors(inputs);
        if (inputs.Count == 0)
            throw new InvalidOperationException("No Unity XR input subsystem is registered.");

        try
        {
            Display = displays[0].Create();
            Display.Start();
            input = inputs[0].Create();
            input.Start();
        }
        catch
        {
            // The caller only shuts down a runtime that started, so a half start is undone here.
            Shutdown();
            throw;
        }
        VrLog.Info($"Unity XR started: {displays[0].id}, {inputs[0].id}.");
    }

    internal void Shutdown()
    {
        input?.Stop();
        input?.Destroy();
        input = null;
        Display?.Stop();
        Display?.Destroy();
        Display = null;
    }
}
