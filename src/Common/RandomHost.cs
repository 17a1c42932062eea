/*
 * Holds one process-wide Random instance shared through a static field.
 */
using System;

namespace CrmToOnline
{
    public class RandomHost
    {
        public static Random Random = new Random();
    }
}
