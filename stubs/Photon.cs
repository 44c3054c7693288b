// Stand-in for the network library (Photon PUN): one room on this machine alone, with no server; RPCs run at once.
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun;

public enum RpcTarget { All }

public sealed class Player
{
    public Player(int actorNumber, string nickName)
    {
        ActorNumber = actorNumber;
        NickName = nickName;
    }

    public int ActorNumber { get; }
    public string NickName { get; }
    public bool IsMasterClient => PhotonNetwork.MasterClient == this;
}

public sealed class Room
{
    internal Room(string name) => Name = name;

    public string Name { get; }
}

public static class PhotonNetwork
{
    public static Player LocalPlayer { get; set; }
    public static Room CurrentRoom { get; private set; }
    public static Player MasterClient { get; private set; }
    public static bool InRoom => CurrentRoom != null;

    public static void JoinRoom(string roomName) => CurrentRoom = new Room(roomName);

    public static void LeaveRoom()
    {
        CurrentRoom = null;
        MasterClient = null;
    }

    public static void SetMasterClient(Player player) => MasterClient = player;
}

public class PhotonView : MonoBehaviour
{
    public Player Owner { get; set; }

    // Everyone in the room is on this machine: the method runs at once on each component of this object that has it.
    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (var component in gameObject.components.ToList())
            component.GetType().GetMethods(any)
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length)
                ?.Invoke(component, parameters);
    }
}
