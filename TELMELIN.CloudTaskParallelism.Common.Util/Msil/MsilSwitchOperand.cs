namespace TELMELIN.CloudTaskParallelism.Common.Util.Msil
{
    /// <summary>
    /// Wrapper class for switch instructions.
    /// 
    /// Contains the relative jump distances for the switch of type int.
    /// </summary>
    public struct MsilSwitchOperand
    {
        /// <summary>
        /// Offsets are measured in bytes from the end of the switch instruction. This is a struct
        /// holding an array reference, so copies share the same array.
        /// </summary>
        private int[] _jumps;

        public MsilSwitchOperand( int[] jumps )
        {
            _jumps = jumps;
        }

        public int[] Jumps
        {
            get { return _jumps; }
        }
    }
}
