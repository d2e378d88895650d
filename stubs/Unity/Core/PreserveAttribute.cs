// Stand-in for Unity's PreserveAttribute (the real Unity cannot be had here); only what src/ uses.
namespace UnityEngine.Scripting
{
    public class PreserveAttribute : System.Attribute {}
}
