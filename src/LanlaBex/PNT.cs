/*
 * Holds a mutable integer 2D point, converts it implicitly to a System.Drawing Point or Size, and
 * adds or subtracts points axis by axis into new instances.
 */
namespace LanlaBex
{
    public class PNT
    {
        public int x;
        public int y;

        //CONSTRUCTORS
        public PNT()
        {
            this.x = 0;
            this.y = 0;
        }
        /// <summary>
        /// Copies both fields, so later edits to either instance do not affect the other.
        /// </summary>
        public PNT(PNT inPnt)
        {
            this.x = inPnt.x;
            this.y = inPnt.y;
        }
        public PNT(System.Drawing.Point inPnt)
        {
            this.x = inPnt.X;
            this.y = inPnt.Y;
        }
        public PNT(int inX, int inY)
        {
            this.x = inX;
            this.y = inY;
        }
        //OPERATORS
        public static implicit operator System.Drawing.Point(PNT inPnt)
        {
            return new System.Drawing.Point(inPnt.x, inPnt.y);
        }
        /// <summary>
        /// Width takes x and height takes y.
        /// </summary>
        public static implicit operator System.Drawing.Size(PNT inPnt)
        {
            return new System.Drawing.Size(inPnt.x, inPnt.y);
        }
        /// <summary>
        /// Example: (2,3) + (4,-1) gives (6,2); neither operand changes.
        /// </summary>
        public static PNT operator +(PNT inA, PNT inB)
        {
            return new PNT(inA.x + inB.x, inA.y + inB.y);
        }
        public static PNT operator -(PNT inA, PNT inB)
        {
            return new PNT(inA.x - inB.x, inA.y - inB.y);
        }
    }
}
