/*
 * Byte-sized keypad button identifiers, numbered by declaration order from Left as 0 to Num_9 as
 * 19.
 */
namespace Pellefen.Core.Direct
{
    public enum ButtonId : byte
    {
        Left,
        Menu,
        Ok,
        Down,
        Up,
        Right,
        /// <summary>
        /// Digit values do not follow numeric order: Num_1 is 7 but Num_4 is 8, so reordering
        /// members changes every later code.
        /// </summary>
        Num_0,
        Num_1,
        Num_4,
        Num_7,
        Delete,
        Dot,
        Num_2,
        Num_5,
        Num_8,
        Stop,
        PlusMinus,
        Num_3,
        Num_6,
        Num_9,
    }
}
