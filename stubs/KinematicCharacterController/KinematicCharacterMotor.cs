// Stand-in for KinematicCharacterController's motor: the simulated position that the physics step
// moves, copied to the transform on render frames, and forced ungrounding.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public Vector3 TransientPosition { get; set; }

        // Stand-in only: how long the motor may not ground again.
        public float MustUngroundTime;

        public void ForceUnground(float time = 0.1f) => MustUngroundTime = time;

        private void Awake() => TransientPosition = transform.position;

        // Render frame: the transform shows where the physics step left the body.
        private void Update() => transform.position = TransientPosition;
    }
}
