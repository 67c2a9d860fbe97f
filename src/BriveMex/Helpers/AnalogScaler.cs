/*
 * Maps an integer from an input range onto an output range linearly, clamping at both ends. The
 * output range may run downward.
 */
using System;

namespace BriveMex.Helpers
{
   public class AnalogScaler
    {
        public AnalogScaler(int outMin, int outMax, int inMin, int inMax)
        {
            this.OutMaxValue = outMax;
            this.OutMinValue = outMin;
            this.InMaxValue = inMax;
            this.InMinValue = inMin;
        }

        private int OutMinValue { get; set; }
        private int OutMaxValue { get; set; }
        private int InMinValue { get; set; }
        private int InMaxValue { get; set; }

        /// <summary>
        /// For example, with input 0..100 and output 0..10, the value 37 gives x=37, y=100, z=10,
        /// and 3.7 rounds to 4. With output 10..0 the same value gives 10-4=6. Convert.ToInt32
        /// rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        public int GetScale(int currentValue)
        {
            if (currentValue <= InMinValue) return OutMinValue;
            if (currentValue >= InMaxValue) return OutMaxValue;
            int x = currentValue - InMinValue;
            int y = InMaxValue - InMinValue;
            int z = Math.Abs(OutMaxValue - OutMinValue);
            int result = Convert.ToInt32(((double)x / y) * z);
            if (OutMaxValue > OutMinValue)
            {
                result = OutMinValue + result;
            }
            else
            {
                result = OutMinValue - result;
            }
            return result;
        }

    }
}
