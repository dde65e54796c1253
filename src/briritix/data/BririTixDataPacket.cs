using System;
using NLog;

namespace library.briritix.data
{
    /// <summary>
    /// A raw packet seen through a calibration: sensors from -100 to 100 around their rest value,
    /// switches, and the positions of the arm's joints.
    /// </summary>
    public class BririTixDataPacket : IBririTixDataPacket
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private BririTixRawDataPacket raw = new BririTixRawDataPacket();
        public BririTixCalibration calibration;

        public BririTixDataPacket() : this(new BririTixRawDataPacket(), new BririTixCalibration())
        {
        }

        public BririTixDataPacket(BririTixRawDataPacket raw, BririTixCalibration calibration)
        {
            this.calibration = calibration;
            import(raw);
        }

        public bool import(BririTixRawDataPacket raw)
        {
            this.raw.analogValues = (ushort[])raw.analogValues.Clone();
            this.raw.digitalBytes = (byte[])raw.digitalBytes.Clone();
            return true;
        }

        public bool import(byte[] bytes)
        {
            return raw.import(bytes);
        }

        public bool import(string serializedString)
        {
            return raw.import(serializedString);
        }

        /// <summary>
        /// The raw values: each client converts them with the calibration the service sent it.
        /// </summary>
        public string export()
        {
            return raw.export();
        }

        public IBririTixDataPacket clone()
        {
            return new BririTixDataPacket(raw, calibration);
        }

        private int sensor(uint id)
        {
            int r = raw.analogValues[id];
            int min = calibration.getMin(id);
            int rest = calibration.getRest(id);
            int max = calibration.getMax(id);
            int value = 0;
            if (r >= rest)
            {
                if (max != rest) value = 100 * (r - rest) / (max - rest);
            }
            else
            {
                if (rest != min) value = -100 * (rest - r) / (rest - min);
            }
            return Math.Max(-100, Math.Min(100, value));
        }

        private double angle(uint id, double minAngle, double maxAngle)
        {
            int min = calibration.getMin(id);
            int max = calibration.getMax(id);
            if (max == min) return minAngle;
            int r = Math.Max(min, Math.Min(max, (int)raw.analogValues[id]));
            return minAngle + (maxAngle - minAngle) * (r - min) / (max - min);
        }

        private static BririTixPosition move(BririTixPosition from, double length, double yaw, double pitch)
        {
            return new BririTixPosition(from.x + length * Math.Cos(pitch) * Math.Sin(yaw),
                from.y + length * Math.Cos(pitch) * Math.Cos(yaw),
                from.z + length * Math.Sin(pitch));
        }

        public int rotator { get { return sensor(BririTixConstants.RAW_ROTATOR); } }
        public int elbow { get { return sensor(BririTixConstants.RAW_ELBOW); } }
        public int shoulder { get { return sensor(BririTixConstants.RAW_SHOULDER); } }
        public int wrist { get { return sensor(BririTixConstants.RAW_WRIST); } }
        public bool coinFront { get { return sensor(BririTixConstants.RAW_COIN_FRONT) > 50; } }
        public bool coinBack { get { return sensor(BririTixConstants.RAW_COIN_BACK) > 50; } }
        public bool peg { get { return sensor(BririTixConstants.RAW_PEG) > 50; } }
        public bool key { get { return sensor(BririTixConstants.RAW_KEY) > 50; } }
        public int swing { get { return sensor(BririTixConstants.RAW_SWING); } }
        public int door { get { return sensor(BririTixConstants.RAW_DOOR); } }
        public int jar { get { return sensor(BririTixConstants.RAW_JAR); } }
        public int leftHandle { get { return sensor(BririTixConstants.RAW_LEFTHANDLE); } }
        public int rightHandle { get { return sensor(BririTixConstants.RAW_RIGHTHANDLE); } }
        public int swivel { get { return sensor(BririTixConstants.RAW_SWIVEL); } }
        public int gripper { get { return sensor(BririTixConstants.RAW_GRIPPER); } }

        private double rotatorAngle { get { return angle(BririTixConstants.RAW_ROTATOR, BririTixDimensions.ROTATOR_MIN_ANGLE, BririTixDimensions.ROTATOR_MAX_ANGLE); } }
        private double shoulderAngle { get { return angle(BririTixConstants.RAW_SHOULDER, BririTixDimensions.SHOULDER_MIN_ANGLE, BririTixDimensions.SHOULDER_MAX_ANGLE); } }
        private double elbowAngle { get { return angle(BririTixConstants.RAW_ELBOW, BririTixDimensions.ELBOW_MIN_ANGLE, BririTixDimensions.ELBOW_MAX_ANGLE); } }
        private double wristAngle { get { return angle(BririTixConstants.RAW_WRIST, BririTixDimensions.WRIST_MIN_ANGLE, BririTixDimensions.WRIST_MAX_ANGLE); } }
        private double swingAngle { get { return angle(BririTixConstants.RAW_SWING, BririTixDimensions.SWING_MIN_ANGLE, BririTixDimensions.SWING_MAX_ANGLE); } }
        private double swivelAngle { get { return angle(BririTixConstants.RAW_SWIVEL, BririTixDimensions.SWIVEL_MIN_ANGLE, BririTixDimensions.SWIVEL_MAX_ANGLE); } }

        public BririTixPosition elbowPosition
        {
            get { return move(new BririTixPosition(0, 0, 0), BririTixDimensions.HUMEROUS_LENGTH, rotatorAngle, shoulderAngle); }
        }
        public BririTixPosition wristPosition
        {
            get { return move(elbowPosition, BririTixDimensions.RADIUS_LENGTH, rotatorAngle, shoulderAngle + elbowAngle); }
        }
        public BririTixPosition swingPosition
        {
            get { return move(wristPosition, BririTixDimensions.WRIST_LENGTH, rotatorAngle, shoulderAngle + elbowAngle + wristAngle); }
        }
        public BririTixPosition gripperPosition
        {
            get { return move(swingPosition, BririTixDimensions.WRIST_TO_GRIPPER_LENGTH, rotatorAngle + swingAngle, shoulderAngle + elbowAngle + wristAngle); }
        }
        public BririTixPosition handlesPosition
        {
            get { return move(gripperPosition, BririTixDimensions.GRIPPER_TO_HANDLES_LENGTH, rotatorAngle + swingAngle, shoulderAngle + elbowAngle + wristAngle); }
        }
        /// <summary>
        /// The handles lie across the gripper's direction, tilted by the swivel.
        /// </summary>
        private BririTixPosition handle(double length)
        {
            BririTixPosition handles = handlesPosition;
            double yaw = rotatorAngle + swingAngle;
            double tilt = swivelAngle;
            return new BririTixPosition(handles.x + length * Math.Cos(yaw) * Math.Cos(tilt),
                handles.y - length * Math.Sin(yaw) * Math.Cos(tilt),
                handles.z + length * Math.Sin(tilt));
        }
        public BririTixPosition leftHandlePosition
        {
            get { return handle(-BririTixDimensions.HANDLE_LEFT_LENGTH); }
        }
        public BririTixPosition rightHandlePosition
        {
            get { return handle(BririTixDimensions.HANDLE_RIGHT_LENGTH); }
        }
    }
}
