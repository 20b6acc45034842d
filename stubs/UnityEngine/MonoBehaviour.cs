// Stand-in for Unity (UnityEngine.Behaviour, UnityEngine.MonoBehaviour): script components.
// The host calls their frame methods (Update and the like) itself; no engine loop runs here.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
