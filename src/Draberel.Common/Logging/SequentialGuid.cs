using System;

namespace Draberel.Common.Logging
{
    /// <summary>
    /// A simple class that allows you to generate a sequential <see cref="Guid"/>, similar to the SQL Server operation. This works by simply adding 1 to the previous Guid, using the same method as the <see cref="Guid.ToByteArray"/> method.
    /// </summary>
    public class SequentialGuid
    {
        //index:[3,2,1,0] will be swapped [0,1,2,3]
        //index:[4,5] will be swapped    [5,4] 
        //index:[6,7] wll be swapped     [7,6]
        static int[] sqlOrderMap = new int[] { 3, 2, 1, 0, 5, 4, 7, 6, 9, 8, 15, 14, 13, 12, 11, 10 };


        /// <summary>
        /// Bytes are kept in Guid.ToByteArray order, and the getter builds a new Guid from them on
        /// each read.
        /// </summary>
        byte[] currentGuid;



        /// <summary>
        /// Gets the current Guid.
        /// </summary>
        /// <value>The current Guid.</value>
        public Guid CurrentGuid
        {
            get { return new Guid(currentGuid); }
            private set { currentGuid = value.ToByteArray(); }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="SequentialGuid"/> class.
        /// </summary>
        public SequentialGuid()
        {
            CurrentGuid = Guid.NewGuid();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SequentialGuid"/> class using the specified previous <see cref="Guid"/>.
        /// </summary>
        /// <param name="previousGuid">The previous Guid.</param>
        public SequentialGuid(Guid previousGuid)
        {
            CurrentGuid = previousGuid;
        }

        /// <summary>
        /// Increments the <see cref="Guid"/> on the specified <see cref="SequentialGuid"/> by 1.
        /// </summary>
        /// <param name="sequentialGuid">The sequential GUID.</param>
        /// <returns>SequentialGuid.</returns>
        public static SequentialGuid operator ++(SequentialGuid sequentialGuid)
        {
            // Locking the instance keeps concurrent increments on one object from losing a carry.
            lock (sequentialGuid)
            {
                // This adds one with carry in map order, starting at byte 3 and then bytes 2, 1,
                // 0, 5 and 4. Example: byte 3 at 0xFF wraps to 0x00 and byte 2 is incremented. The
                // loop stops at the first byte that does not wrap.
                for (int i = 0; i < 16; i++)
                {
                    int j = sqlOrderMap[i];
                    sequentialGuid.currentGuid[j]++;
                    if (sequentialGuid.currentGuid[j] != 0)
                        break;
                }
            }
            // The same instance is mutated and returned, so both x++ and ++x leave x advanced.
            return sequentialGuid;
        }

        public override string ToString()
        {
            return CurrentGuid.ToString();
        }

    }


}
