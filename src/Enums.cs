/*
 * Declares two enums: where the camera mounts on the body, and how large each adjustment step is.
 */

namespace HelmetCam
{
    /// <summary>
    /// Explicit values pin each option's integer, independent of declaration order.
    /// </summary>
    public enum MountPoint { Helmet = 0, Head = 1, Chest = 2, Shoulder = 3 }
    public enum StepMode   { Coarse = 0, Normal = 1, Fine = 2, Ultra = 3 }
}
