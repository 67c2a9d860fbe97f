namespace WelteMex.Methods;

/// <summary>
/// Change group params naming a group and one component, serialized as {"Id", "Component"}.
/// </summary>
public class CgInvisibleAcGroup<TId, TComponent>
{
    public CgInvisibleAcGroup(TId id, TComponent component)
    {
        Id = id;
        Component = component;
    }

    public TId Id { get; }
    public TComponent Component { get; }
}

/// <summary>
/// A component and its controls, serialized as {"Name", "Controls"}.
/// </summary>
public class CgControl<TName, TControls>
{
    public CgControl(TName name, TControls controls)
    {
        Name = name;
        Controls = controls;
    }

    public TName Name { get; }
    public TControls Controls { get; }
}

/// <summary>
/// Change group params naming only the group, serialized as {"Id"}.
/// </summary>
public class CgInvisibleAc<TId>
{
    public CgInvisibleAc(TId id)
    {
        Id = id;
    }

    public TId Id { get; }
}

/// <summary>
/// Change group params naming the group and named controls, serialized as {"Id", "Controls"}.
/// </summary>
public class CgInvisibleAc<TId, TControls>
{
    public CgInvisibleAc(TId id, TControls controls)
    {
        Id = id;
        Controls = controls;
    }

    public TId Id { get; }
    public TControls Controls { get; }
}

/// <summary>
/// Auto poll params, serialized as {"Id", "Rate"}.
/// </summary>
public class CgAcRate<TId, TRate>
{
    public CgAcRate(TId id, TRate rate)
    {
        Id = id;
        Rate = rate;
    }

    public TId Id { get; }
    public TRate Rate { get; }
}

/// <summary>
/// The empty params of NoOp, serialized as {}.
/// </summary>
public class QSysCoreNoOp
{
}
