/*
 * Stand-in for the game's Mirror authenticator (namespace Mirror.Authenticators): the client sends
 * an auth request once connected, the server answers code 100 ("Success") through the generated
 * writer, and the client proceeds when it reads code 100. Also declares the Il2CppMirror namespace
 * (the interop name of Mirror under IL2CPP) that BigWalkVR.cs imports.
 */
using System;
using System.Runtime.CompilerServices;

namespace Mirror.Authenticators
{
    public partial class HouseAuthenticator
    {
        public partial class AuthRequestMessage
        {
        }

        public partial class AuthResponseMessage
        {
            public byte code;
            public string message;
        }

        internal static readonly HouseAuthenticator instance = new HouseAuthenticator();

        public void OnStartServer() => NetworkServer.RegisterHandler<AuthRequestMessage>(OnAuthRequestMessage);

        public void OnStartClient() => NetworkClient.RegisterHandler<AuthResponseMessage>(OnAuthResponseMessage);

        public void OnClientAuthenticate() => NetworkClient.Send(new AuthRequestMessage());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAuthRequestMessage(NetworkConnectionToClient conn, AuthRequestMessage msg, int channelId)
        {
            Console.WriteLine($"[Game] HouseAuthenticator.OnAuthRequestMessage connection {conn.connectionId}");
            conn.isAuthenticated = true;
            conn.Send(new AuthResponseMessage { code = 100, message = "Success" });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAuthResponseMessage(AuthResponseMessage msg)
        {
            Console.WriteLine($"[Game] HouseAuthenticator.OnAuthResponseMessage {msg.code} {msg.message}");
            if (msg.code == 100) NetworkClient.OnAuthenticated();
        }
    }
}

namespace Il2CppMirror
{
    internal static partial class InteropNamespace
    {
    }
}
