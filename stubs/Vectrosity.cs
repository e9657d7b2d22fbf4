/*
 * Stand-in for the Vectrosity line library the game draws its orbits with, written for this
 * plug-in: a line that can be switched on and off. Nothing is drawn.
 */
namespace Vectrosity
{
    public class VectorLine
    {
        public string name;
        public bool active = true;

        public VectorLine(string name) { this.name = name; }
    }
}
