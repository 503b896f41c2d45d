/*
 * Provides helpers for fixed-capacity string structs stored as a byte count followed by raw bytes,
 * with one class for UTF-8 and one for UTF-16. CanHold and ConstructFrom reject strings that
 * exceed the byte budget before a struct is built. GetFittingCharacterCount gives how many
 * characters fit, and CompareOrdinal orders stored bytes against a managed string or against other
 * stored bytes. The private layout struct lets code read the byte count of any such struct through
 * a pointer cast.
 */
namespace Quantum {
    using Photon.Deterministic;
    using Quantum.Core;
    using Quantum.Inspector;
    using Quantum.Collections;
    using Quantum.Physics2D;
    using Quantum.Physics3D;
    using static Photon.Deterministic.Native;
    
    
    public static partial class QStringUtf8 {
        
        public const string ByteCountFieldName = "byteCount";
        
        public const string BytesFieldName = "bytes";
        
        /// <summary>
        /// Null and empty strings always fit. Cheap bounds are tried first: the encoder's maximum
        /// for this length settles success, and having more characters than bytes settles failure,
        /// because each char needs at least one byte. Only in between is the exact UTF-8 count
        /// taken. Example with a limit of 8: a 10-character string fails at once.
        /// </summary>
        public static bool CanHold(string str, int maxByteCount) {
            if (string.IsNullOrEmpty(str)) {
                return true;
            }
            
            // the worst possible case is every character is above 0x800 -> 3 bytes
            if (CanHoldWorstCase(str, maxByteCount)) {
                return true;
            }
            
            if (!CanHoldBestCase(str, maxByteCount)) {
                return false;
            }
            
            return System.Text.Encoding.UTF8.GetByteCount(str) <= maxByteCount;
        }
        
        public static void ConstructFrom<T>(string str, int maxByteCount, out T qstr) where T : unmanaged, Quantum.IQStringUtf8 {
            // Throws ArgumentException when the string does not fit. A null string passes, with a
            // length of 0.
            if (!CanHold(str, maxByteCount)) {
                throw new System.ArgumentException("String is too long", nameof(str));
            }
            
            ConstructNoByteCountCheck(str, str?.Length ?? 0, maxByteCount, out qstr);
        }
        
        public static int GetFittingCharacterCount(string str, int maxByteCount) {
            unsafe {
                // default here is a null pointer, so the byte count is not reported.
                return GetFittingCharacterCount(str, maxByteCount, default);
            }
        }
        
        public static int GetFittingCharacterCount(string str, int maxByteCount, out int actualByteCount) {
            unsafe {
                // Pins the out variable so the pointer overload can write the byte count into it.
                fixed (int* actualByteCountPtr = &actualByteCount) {
                    return GetFittingCharacterCount(str, maxByteCount, actualByteCountPtr);
                }
            }
        }
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        static bool CanHoldBestCase(string str, int maxByteCount) {
            return str.Length <= maxByteCount;
        }
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        static bool CanHoldWorstCase(string str, int maxByteCount) {
            return System.Text.Encoding.UTF8.GetMaxByteCount(str.Length) <= maxByteCount;
        }
        
        /// <summary>
        /// Returns a sign, not a position: negative when the stored bytes order first, positive
        /// when the string does.
        /// </summary>
        static unsafe int CompareOrdinal(byte* bytes, ushort byteCount, string s) {
            if (byteCount == 0 || s.Length == 0) {
                // When either side is empty, the length difference gives the order, for example 0
                // bytes against "ab" gives -2.
                return byteCount - s.Length;
            }
            
            // if the string is longer than count, only the fitting chars need to be compared
            var charCount = GetFittingCharacterCount(s, byteCount, out var fittingBytesCount);
            
            Assert.Check(fittingBytesCount <= byteCount);
            Assert.Check(charCount <= s.Length);
            
            // encode string to bytes
            var sBytes = stackalloc byte[fittingBytesCount];
            
            fixed (char* c = s) {
                System.Text.Encoding.UTF8.GetBytes(c, charCount, sBytes, fittingBytesCount);
            }
            
            var result = CompareOrdinal(bytes, byteCount, sBytes, (ushort)fittingBytesCount);
            // A zero from the byte comparison means both counts matched, since otherwise the count
            // difference is returned. The result is then 0 if all of s fit and negative if s has
            // characters left over.
            if (result == 0) {
                // equal bytes, then either they are exactly equal or the string is longer than the QStringUtf8
                Assert.Check(byteCount == fittingBytesCount);
                return charCount - s.Length;
            } else {
                return result;
            }
        }
        
        static unsafe int CompareOrdinal(byte* a, ushort aCount, byte* b, ushort bCount) {
            // Compares the shared prefix; if it matches, the shorter array orders first.
            var result = Photon.Deterministic.Native.Utils.Compare(a, b, System.Math.Min(aCount, bCount));
            if (result == 0) {
                return aCount - bCount;
            } else {
                return result;
            }
        }
        
        /// <summary>
        /// Explicit offsets put a ushort byte count at 0 and the data at 2. The one-element fixed
        /// buffer only marks where the variable-length data starts.
        /// </summary>
        [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private unsafe struct QStringCommonLayout {
            
            [System.Runtime.InteropServices.FieldOffsetAttribute(0)]
            public ushort byteCount;
            
            [System.Runtime.InteropServices.FieldOffsetAttribute(2)]
            public fixed byte bytes[1];
        }
    }
    
    public static partial class QString {
        
        public const string ByteCountFieldName = "byteCount";
        
        public const string BytesFieldName = "bytes";
        
        public static bool CanHold(string str, int maxByteCount) {
            // Every UTF-16 char takes two bytes, so this check is exact. Null counts as 0 bytes
            // and fits.
            return GetByteCount(str) <= maxByteCount;
        }
        
        public static void ConstructFrom<T>(string str, int maxByteCount, out T qstr) where T : unmanaged, Quantum.IQString {
            if (!CanHold(str, maxByteCount)) {
                throw new System.ArgumentException("String is too long", nameof(str));
            }
            
            ConstructNoByteCountCheck(str, str?.Length ?? 0, maxByteCount, out qstr);
        }
        
        public static int GetFittingCharacterCount(string str, int maxByteCount) {
            unsafe {
                return GetFittingCharacterCount(str, maxByteCount, default);
            }
        }
        
        public static int GetFittingCharacterCount(string str, int maxByteCount, out int actualByteCount) {
            unsafe {
                fixed (int* actualByteCountPtr = &actualByteCount) {
                    return GetFittingCharacterCount(str, maxByteCount, actualByteCountPtr);
                }
            }
        }
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static int GetLength<T>(ref T qstr) where T : unmanaged, Quantum.IQString {
            unsafe {
                fixed (T* ptr = &qstr) {
                    var common = (QStringCommonLayout*)ptr;
                    return GetCharCount(common->byteCount);
                }
            }
        }
        
        static unsafe int CompareOrdinal(byte* bytes, ushort byteCount, string s) {
            if (byteCount == 0 || s.Length == 0) {
                return byteCount - s.Length;
            }
            
            fixed (char* sChars = s) {
                // Stored bytes are read as UTF-16 chars and compared with the string's chars one
                // code unit at a time.
                return CompareOridinalNot4ByteAligned((char*)bytes, GetCharCount(byteCount), sChars, s.Length);
            }
        }
        
        static unsafe int CompareOrdinal(byte* a, ushort aCount, byte* b, ushort bCount) {
            // A zero result also means equal char counts, so the byte difference is zero there
            // too.
            var result = CompareOridinalNot4ByteAligned((char*)a, GetCharCount(aCount), (char*)b, GetCharCount(bCount));
            if (result == 0) {
                return aCount - bCount;
            } else {
                return result;
            }
        }
        
        /// <summary>
        /// Returns only -1, 0 or 1. When the prefix matches, the shorter side is smaller.
        /// </summary>
        static unsafe int CompareOridinalNot4ByteAligned(char* a, int aa, char* b, int bb) {
            int length = aa < bb ? aa : bb;
            for (int i = 0; i < length; ++i) {
                if (a[i] < b[i]) {
                    return -1;
                }
                if (a[i] > b[i]) {
                    return 1;
                }
            }
            if (aa < bb) {
                return -1;
            }
            if (aa > bb) {
                return 1;
            }
            return 0;
        }
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        static int GetByteCount(string str) {
            return (str?.Length ?? 0) * sizeof(char);
        }
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        static int GetCharCount(int byteCount) {
            // An odd byte count would split a char, so it is asserted to be even.
            Assert.Check(byteCount % sizeof(char) == 0);
            return byteCount / sizeof(char);
        }
        
        static unsafe int GetFittingCharacterCount(string str, int maxByteCount, int* actualByteCount) {
            var byteCount = GetByteCount(str);
            
            // truncate to maximum of chars that are fitting
            var truncatedByteCount = System.Math.Min(byteCount, maxByteCount & ~1);
            
            if (actualByteCount != null) {
                *actualByteCount = truncatedByteCount;
            }
            
            var charCount = GetCharCount(truncatedByteCount);
            return charCount;
        }
        
        [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private unsafe struct QStringCommonLayout {
            
            [System.Runtime.InteropServices.FieldOffsetAttribute(0)]
            public ushort byteCount;
            
            [System.Runtime.InteropServices.FieldOffsetAttribute(2)]
            public fixed byte bytes[1];
        }
    }
}
