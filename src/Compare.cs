namespace caltatra.UwpDevTools
{
    /// <summary>
    /// Provides a series of memory comparison based functions.
    /// </summary>
    public class Compare
    {
        /// <summary>
        /// Compare two byte[] objects.
        /// </summary>
        /// <returns>true: Byte Arrays are equal, false: Byte Arrays are not equal</returns>
        public static bool ByteArrays(byte[] _a1, byte[] _a2)
        {
            // Null never equals anything here, not even another null.
            if (_a1 == null) { return false; }
            if (_a2 == null) { return false; }
            if (_a1.Length != _a2.Length) { return false; }

            for (int i = 0; i < _a1.Length; i++)
            {
                if (_a1[i] != _a2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compare two parts of byte[] objects.
        /// </summary>
        /// <param name="_a1">First Byte Array</param>
        /// <param name="_from1">Start Index of First byte Array. Comparation will happen from this position of the First Byte Array.</param>
        /// <param name="_a2">Second Byte Array.</param>
        /// <param name="_from2">Start Index of Second byte Array. Comparation will happen from this position of the Second Byte Array.</param>
        /// <param name="_length">Length of data to be compared.</param>
        /// <returns>true: If compared data of both byte arrays are equal, false: Byte arrays are not equal at their compared parts.</returns>
        public static bool ByteArrays(byte[] _a1, int _from1, byte[] _a2, int _from2, int _length)
        {
            if (_a1 == null) { return false; }
            if (_a2 == null) { return false; }
            // An out-of-range window returns false instead of throwing. Negative starts or lengths
            // are not checked and can still throw.
            if (_from1 + _length > _a1.Length) { return false; }
            if (_from2 + _length > _a2.Length) { return false; }

            // A length of zero always returns true once the bounds pass.
            for (int i = 0; i < _length; ++i)
            {
                if (_a1[i + _from1] != _a2[i + _from2])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
