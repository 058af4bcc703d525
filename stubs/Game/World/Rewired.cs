/*
 * Stand-in for Rewired, the game's input library, and the game's generated action ids
 * (RewiredConsts.Action). The stand-in has no devices, so a player's axes read 0 and its buttons
 * read up; the plugin adds its headset input to these reads.
 */
using System.Runtime.CompilerServices;

namespace Rewired
{
    public partial class Player
    {
        public readonly int id;

        public Player(int id)
        {
            this.id = id;
        }

        /// <summary>
        /// Always 0 in this stub, unlike Rewired, which reads the controllers mapped to the action.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetAxis(int actionId) => 0f;

        /// <summary>
        /// Both button reads are always false here; Rewired reports the mapped buttons' state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetButton(int actionId) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetButtonDown(int actionId) => false;
    }

    public partial class ActionElementMap
    {
        public int actionId;
    }

    public static partial class ReInput
    {
        public static readonly PlayerHelper players = new PlayerHelper();

        public partial class PlayerHelper
        {
            private readonly System.Collections.Generic.Dictionary<int, Player> all = new System.Collections.Generic.Dictionary<int, Player>();

            public Player GetPlayer(int playerId) =>
                all.TryGetValue(playerId, out Player player) ? player : all[playerId] = new Player(playerId);
        }
    }
}

namespace RewiredConsts
{
    public static partial class Action
    {
        public const int moveX = 0;
        public const int moveY = 1;
        public const int stickLookX = 2;
        public const int stickLookY = 3;
        public const int jump = 4;
        public const int sprint = 5;
        public const int crouch = 6;
        public const int sit = 7;
        public const int use = 8;
        public const int drop = 9;
        public const int waveLeft = 10;
        public const int waveRight = 11;
        public const int start = 12;
        public const int select = 13;
        public const int mute = 14;
        public const int textChat = 15;
        public const int Center3 = 16;
        public const int UIHorizontal = 17;
        public const int UIVertical = 18;
        public const int UISubmit = 19;
        public const int UICancel = 20;
        public const int UIScroll = 21;
        public const int TextSubmit = 22;
        public const int TextCancel = 23;
    }
}
