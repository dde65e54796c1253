namespace library.briritix.data
{
    /// <summary>
    /// A point of the arm: origin at the shoulder, x to the right, y forward, z up.
    /// </summary>
    public class BririTixPosition
    {
        public double x;
        public double y;
        public double z;

        public BririTixPosition(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
