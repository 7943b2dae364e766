namespace Dalravik
{
    /// <summary>
    /// Lock and Monitor target of the MonitorExt extensions (enter, wait, notify).
    /// </summary>
    public interface ILockable { }

    /// <summary>
    /// Receiver of StringExt.toLineString: the object's dump, one property a line.
    /// </summary>
    public interface INewLine { }

    /// <summary>
    /// Constraint of the XmlSerializer extensions of XmlExt.
    /// </summary>
    public interface IXmlModel { }

    /// <summary>
    /// Constraint of the Json.NET extensions of JsonExt.
    /// </summary>
    public interface IJsonModel { }

    /// <summary>
    /// Receiver of ReflectionExt.copy: property-by-property copy into a new object.
    /// </summary>
    public interface ICopy { }

    /// <summary>
    /// Receiver of ReflectionExt.call and callWithLock: a method called by its name.
    /// </summary>
    public interface IMethod { }
}

namespace Dalravik
{
    /// <summary>
    /// An object that the Spring container builds and hands its context to.
    /// </summary>
    public interface ISpringAware { }
}
