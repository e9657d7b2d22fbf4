using System;
using UnityEngine;

namespace Seamless
{
    /// <summary>
    /// A camera driver: takes the camera, reports and sets its pose, and hands it back.
    /// </summary>
    internal interface ICamDriver
    {
        Action TakenAway { get; set; }
        void Take();
        // World position and rotation, measured from and relative to the anchor.
        CamPose Current(Vector3d anchor);
        void Apply(Vector3d cam, Quaternion rot, double tanV, double skyWeight);
        /// <summary>
        /// Fail calls this only when the transition failed during Depart or Capture.
        /// </summary>
        void Leave();
    }
}
