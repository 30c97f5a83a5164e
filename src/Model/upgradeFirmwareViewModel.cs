/*
 * Holds firmware upgrade details: a count, a beta flag, a counter camera type and a timestamp.
 */
using Scheduler.Helper;
using System;

namespace Scheduler.Model
{
    public class upgradeFirmwareViewModel
    {
        public int upgradeCount { get; set; }
        public bool isBetaRelease { get; set; }
        public string counterCameraType { get; set; }
        public DateTime DateTime { get; set; }
    }
}
