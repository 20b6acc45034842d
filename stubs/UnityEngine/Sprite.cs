// Stand-in for Unity (UnityEngine.Sprite): an image asset. Nothing is drawn here; it is only held
// and passed along (a status effect's icon).
namespace UnityEngine
{
    public class Sprite : Object
    {
    }
}
