// Stand-in plumbing for the Jellyfin host: an object of interface T whose calls go to the
// members of the same name on a plain target, so a stand-in writes only the members the plugin uses.
using System.Reflection;

public class StandIn<T> : DispatchProxy where T : class
{
    private object _target = null!;

    public static T For(object target)
    {
        var proxy = Create<T, StandIn<T>>();
        ((StandIn<T>)(object)proxy)._target = target;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        (_target.GetType().GetMethod(method!.Name, method.GetParameters().Select(p => p.ParameterType).ToArray())
            ?? throw new NotImplementedException(method.Name))
        .Invoke(_target, BindingFlags.DoNotWrapExceptions, null, args, null);
}

// Stand-in for Jellyfin's application paths: the two that BasePlugin reads.
public record AppPaths(string PluginsPath, string PluginConfigurationsPath);

// Stand-in for Jellyfin's XML serializer, done with System.Xml.Serialization.
public class XmlFiles
{
    public object? DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return new System.Xml.Serialization.XmlSerializer(type).Deserialize(stream);
    }

    public void SerializeToFile(object obj, string file)
    {
        using var stream = File.Create(file);
        new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(stream, obj);
    }
}
