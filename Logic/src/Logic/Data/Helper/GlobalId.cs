/*
 * Packs class and instance ids as class * 1000000 + instance and splits them back: 16 and 3 give
 * 16000003.
 */
namespace Telrarix.Laser.Logic.Data.Helper
{
    public static class GlobalId
    {
        public static int CreateGlobalId(int classId, int instanceId)
        {
            // A class id of zero or less yields the instance id alone.
            return classId <= 0 ? instanceId : classId * 1000000 + instanceId;
        }

        public static int GetClassId(int globalId)
        {
            return globalId / 1000000;
        }

        public static int GetInstanceId(int globalId)
        {
            return globalId % 1000000;
        }
    }
}
