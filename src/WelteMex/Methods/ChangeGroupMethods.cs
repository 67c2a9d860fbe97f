namespace WelteMex.Methods;

/// <summary>
/// Change group params naming a group and one component, serialized as {"Id", "Component"}.
/// </summary>
public class CgIdComponent<TId, TComponent>
{
    public CgIdComponent(TId id, TComponent component)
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
public class CgId<TId>
{
    public CgId(TId id)
    {
        Id = id;
    }

    public TId Id { get; }
}

/// <summary>
/// Change group params naming the group and named controls, serialized as {"Id", "Controls"}.
/// </summary>
public class CgId<TId, TControls>
{
    public CgId(TId id, TControls controls)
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
public class CgIdRate<TId, TRate>
{
    public CgIdRate(TId id, TRate rate)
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
