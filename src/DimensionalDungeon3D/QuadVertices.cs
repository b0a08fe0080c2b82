/*
 * Bundles four XNA Vector3 points into one immutable tuple, read back through the inherited Item1
 * to Item4 properties.
 */
using Microsoft.Xna.Framework;

namespace DimensionalDungeon3D
{
    public class QuadVertices : System.Tuple<Vector3, Vector3, Vector3, Vector3>
    {
        public QuadVertices(Vector3 item1, Vector3 item2, Vector3 item3, Vector3 item4) : base(item1, item2, item3, item4)
        {
        }
    }
}
