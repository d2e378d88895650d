// Stand-in for 7 Days to Die's DataItem<T> (the real game cannot be had here); only what src/ uses.
public partial class DataItem<T>
{
    public T Value { get; set; }

    public DataItem()
    {
    }

    public DataItem(T _value)
    {
        Value = _value;
    }
}
