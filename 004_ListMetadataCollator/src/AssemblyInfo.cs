using System.Runtime.CompilerServices;

// The runner (Core.exe) quotes OData values with StringExtension.Quoted.
[assembly: InternalsVisibleTo("Core")]
