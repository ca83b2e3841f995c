/*
 * Returns a fixed reading for five sensors whatever offsets are passed: 50, 40, 30 and 0 for
 * sensors 1 to 4, and null for sensor 5.
 */
using System.Collections.Generic;

namespace DeviceService.Devices
{
    public class MockSensorBoard : DeviceAbstract, iSensorBoard
    {
        public Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets)
        { 
            return new Dictionary<int, decimal?>
            {
                {1, 50.0M},
                {2, 40.0M},
                {3, 30.0M},
                {4, 0.0M},
                {5, null}
            };
        }
    }
}
