/*
 * Constant segment lengths of the arm and angle limits for each joint, with no behaviour.
 */
namespace library.briritix
{
    public class BririTixDimensions
    {
        public const double HUMEROUS_LENGTH = 100.0;
        public const double RADIUS_LENGTH = 100.0;
        public const double WRIST_LENGTH = 26.6;
        public const double WRIST_TO_GRIPPER_LENGTH = 13.7;
        public const double GRIPPER_TO_HANDLES_LENGTH = 12.9;
        public const double HANDLE_LEFT_LENGTH = 15.3;
        public const double HANDLE_RIGHT_LENGTH = 15.3;

        public const double ROTATOR_MIN_ANGLE = -(1.57079633);
        public const double ROTATOR_MAX_ANGLE = (+1.57079633);

        public const double SHOULDER_MIN_ANGLE = -(1.3962634);
        public const double SHOULDER_MAX_ANGLE = (+1.3962634);

        /// <summary>
        /// For elbow, swing and swivel the MIN constant is not the smaller value. Swing, for
        /// example, runs from +1.57079633 to -1.57079633, so code that uses these pairs must not
        /// assume min &lt; max.
        /// </summary>
        public const double ELBOW_MIN_ANGLE = -(0.08726646);
        public const double ELBOW_MAX_ANGLE = -(3.14159265);

        public const double WRIST_MIN_ANGLE = -(0.87266463);
        public const double WRIST_MAX_ANGLE = (+1.57079633);

        public const double SWING_MIN_ANGLE = (+1.57079633);
        public const double SWING_MAX_ANGLE = -(1.57079633);

        public const double SWIVEL_MIN_ANGLE = (+1.3962634);
        public const double SWIVEL_MAX_ANGLE = -(1.3962634);
    }
}
