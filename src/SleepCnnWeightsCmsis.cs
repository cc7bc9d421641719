/*
 * Holds the quantization constants for a CMSIS-NN sleep classifier: a float output scale for each
 * layer, plus fixed-point multiplier and shift pairs for the two fully connected layers.
 */
namespace PressureSleepCapture
{
    /// <summary>
    /// CMSIS-NN sleep classifier weights.
    /// </summary>
    static partial class SleepCnnWeightsCmsis
    {
        /// <summary>
        /// Each scale maps a layer's int8 output back to real values (real ≈ scale × quantized
        /// value).
        /// </summary>
        public const float conv1_output_scale = 0.050997738f;
        public const float conv2_output_scale = 0.038382266f;
        public const float conv3_output_scale = 0.053225394f;
        public const float fc1_output_scale = 0.067468055f;
        public const float fc2_output_scale = 0.22427636f;
        /// <summary>
        /// The multiplier is a Q31 fraction and a negative shift is a right shift: 1902723559 /
        /// 2^31 ≈ 0.886, and 0.886 / 2^9 ≈ 0.00173 as the effective rescale.
        /// </summary>
        public const int fc1_multiplier = 1902723559;
        public const int fc1_shift = -9;
        public const int fc2_multiplier = 1694887005;
        public const int fc2_shift = -10;
    }
}
