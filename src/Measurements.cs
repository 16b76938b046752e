/*
 * Groups three integer readings that the constructor sets together and that callers then use
 * through public fields.
 */
namespace Monitor
{
    public class Measurements
    {
        public int iVal1;
        public int iVal2;
        public int iVal3;

        public Measurements(int value1, int value2, int value3)
        {
            iVal1 = value1;
            iVal2 = value2;
            iVal3 = value3;
        }
    }
}
