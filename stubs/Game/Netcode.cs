// Stand-in of the game's Netcode fields (not the game's code): plain value holders with Value.
namespace Netcode;

/// <summary>
/// Value here is a plain field, so a change raises none of the change events that the game's net
/// fields offer.
/// </summary>
public abstract class NetFieldBase<T, TSelf> where TSelf : NetFieldBase<T, TSelf>
{
    private T value;
    public NetFieldBase() { }
    public NetFieldBase(T value) { this.value = value; }
    public T Value { get => value; set => this.value = value; }
    public override string ToString() => value?.ToString();
}

public class NetRef<T> : NetFieldBase<T, NetRef<T>> where T : class { public NetRef() { } public NetRef(T value) : base(value) { } }
public class NetInt : NetFieldBase<int, NetInt> { public NetInt() { } public NetInt(int value) : base(value) { } }
public class NetBool : NetFieldBase<bool, NetBool> { public NetBool() { } public NetBool(bool value) : base(value) { } }
public class NetLong : NetFieldBase<long, NetLong> { public NetLong() { } public NetLong(long value) : base(value) { } }
public class NetString : NetFieldBase<string, NetString> { public NetString() { } public NetString(string value) : base(value) { } }
public class NetPoint : NetFieldBase<Microsoft.Xna.Framework.Point, NetPoint> { }
