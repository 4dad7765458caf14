// Plain stand-in of the host server: the host core lets its own extensions assembly see its internal members (the
// extensions override the protected internal members of the SDK as protected internal).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BuildMasterExtensions")]
