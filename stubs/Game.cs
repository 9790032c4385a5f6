// Stand-in for the game's own interop classes (namespace Il2Cpp): the empty methods are where the
// game reacts, and where the mod's Harmony patches join it.
using System.Runtime.CompilerServices;

namespace Il2Cpp
{
    public class PhotonController
    {
        public List<PhotonControllerRoomData> availableRooms = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCreatedRoom() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnJoinedRoom() { }
    }

    public class PhotonControllerRoomData
    {
        public string name;
        public bool isPrivate;
    }
}
