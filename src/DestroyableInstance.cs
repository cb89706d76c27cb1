/// <summary>
/// Base of the singletons made by InstanceTemplateWrapper; OnInstanceDestroy runs when the
/// instance is destroyed.
/// </summary>
public abstract class DestroyableInstance
{
    public virtual void OnInstanceDestroy()
    {
    }
}
