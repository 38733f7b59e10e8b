/*
 * Payload kinds sent over the link channel, each stored as a byte.
 */
using System.Net.Http;
using BepInEx.Configuration;
using TelleTo.Contract;
using UnityEngine;

namespace TelleTo.Net
{
    public enum PayloadKind : byte
    {
        Hello,
        Character,
        Map,
        Items,
        Blob,
        PieceIcons,
    }
}
