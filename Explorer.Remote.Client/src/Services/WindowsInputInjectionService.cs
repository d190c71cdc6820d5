using System;
using System.Buffers.Binary;
using Explorer.Remote.Shared.Models;
using Explorer.Remote.Shared.Protocol;

namespace Explorer.Remote.Client.Services
{
    public static class WindowsInputInjectionService
    {
        /// <summary>
        /// RemoteInput packet, little-endian: type byte, event type, button, X and Y (double),
        /// wheel delta and key code (int32).
        /// </summary>
        public static byte[] SerializeInputPacket(InputEventType type, double normX, double normY, MouseButtonType button, int wheelDelta, int keyCode)
        {
            var packet = new byte[27];
            packet[0] = (byte)MessageType.RemoteInput;
            packet[1] = (byte)type;
            packet[2] = (byte)button;
            BinaryPrimitives.WriteDoubleLittleEndian(packet.AsSpan(3), normX);
            BinaryPrimitives.WriteDoubleLittleEndian(packet.AsSpan(11), normY);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(19), wheelDelta);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(23), keyCode);
            return packet;
        }
    }
}
