// Stands in for the DirectX SDK sample framework (UtilityToolkit): the Win32 window message
// numbers and the word helpers the game uses to read message parameters.
namespace Microsoft.Samples.DirectX.UtilityToolkit
{
    public static class NativeMethods
    {
        // Values are the Win32 message numbers, so a Windows Forms message casts straight to this.
        public enum WindowMessage : uint
        {
            KeyDown = 0x0100,
            KeyUp = 0x0101,
            Character = 0x0102,
            MouseMove = 0x0200,
            LeftButtonDown = 0x0201,
            LeftButtonUp = 0x0202,
            LeftButtonDoubleClick = 0x0203,
            RightButtonDown = 0x0204,
            MiddleButtonDown = 0x0207,
            MouseWheel = 0x020A
        }

        public static short LoWord(uint value)
        {
            return (short)(value & 0xFFFF);
        }

        public static short HiWord(uint value)
        {
            return (short)((value >> 16) & 0xFFFF);
        }
    }
}
