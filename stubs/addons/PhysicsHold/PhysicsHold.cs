/*
 * Stand-in for the PhysicsHold add-on, written from what the plug-in reaches in it: a vessel
 * module that, when its hold is on, keeps its vessel on rails where it stands. Not the add-on
 * itself.
 */
namespace PhysicsHold
{
    public class VesselPhysicsHold : VesselModule
    {
        public bool physicsHold;

        protected override void OnLoad(ConfigNode node)
        {
            bool.TryParse(node.GetValue("physicsHold"), out physicsHold);
        }

        protected override void OnSave(ConfigNode node)
        {
            node.SetValue("physicsHold", physicsHold.ToString(), true);
        }

        private void Update()
        {
            if (physicsHold && vessel.loaded) vessel.GoOnRails();
        }
    }
}
