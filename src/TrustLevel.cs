/*
 * Defines three trust outcomes, numbered 0, 1 and 2 in order.
 */
namespace App.DeviceAttestation
{
    enum TrustLevel
    {
        /// <summary>
        /// As zero, this is what an unset TrustLevel holds.
        /// </summary>
        Vertrauenswuerdig,
        NichtVertrauenswuerdig,
        NichtErreichbar
    }
}
