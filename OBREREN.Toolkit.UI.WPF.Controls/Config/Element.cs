namespace OBREREN.Toolkit.Config
{
    /// <summary>
    /// A configuration element that an object can be attached to.
    /// </summary>
    public class Element
    {
    }
}
