// Stand-in for 7 Days to Die's XMLData.Item.ItemData (the real game cannot be had here); only what src/ uses.
namespace XMLData.Item
{
    public partial class ItemData
    {
        public string Name;
    }
}
