/*
 * Stand-in for the game's Mirror authenticator (namespace Mirror.Authenticators): the client sends
 * an auth request (with a password once the player has typed one) once connected, the server
 * answers through the generated writer code 100 ("Success"), or 150 while its password is set and
 * not given by a remote client, and the client proceeds on 100 and shows the password menu on 150.
 */
using System;
using System.Runtime.CompilerServices;

namespace Mirror.Authenticators
{
    public partial class HouseAuthenticator
    {
        public partial class AuthRequestMessage
        {
            public string password;
        }

        public partial class AuthResponseMessage
        {
            public byte code;
            public string message;
        }

        internal static readonly HouseAuthenticator instance = new HouseAuthenticator();
        public static string serverPassword;

        public void OnStartServer() => NetworkServer.RegisterHandler<AuthRequestMessage>(OnAuthRequestMessage);

        public void OnStartClient() => NetworkClient.RegisterHandler<AuthResponseMessage>(OnAuthResponseMessage);

        public void OnClientAuthenticate() => NetworkClient.Send(new AuthRequestMessage());

        public static void SubmitPassword(string password) => NetworkClient.Send(new AuthRequestMessage { password = password });

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAuthRequestMessage(NetworkConnectionToClient conn, AuthRequestMessage msg, int channelId)
        {
            Console.WriteLine($"[Game] HouseAuthenticator.OnAuthRequestMessage connection {conn.connectionId}");
            conn.isAuthenticated = conn.connectionId == 0 || string.IsNullOrEmpty(serverPassword) || msg.password == serverPassword;
            conn.Send(conn.isAuthenticated
                ? new AuthResponseMessage { code = 100, message = "Success" }
                : new AuthResponseMessage { code = 150, message = "Password required" });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAuthResponseMessage(AuthResponseMessage msg)
        {
            Console.WriteLine($"[Game] HouseAuthenticator.OnAuthResponseMessage {msg.code} {msg.message}");
            if (msg.code == 100) NetworkClient.OnAuthenticated();
            else if (msg.code == 150) MainMenuManager.instance.ShowPasswordMenu();
        }
    }
}
