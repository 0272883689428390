using System;

namespace System.Data.OleDb
{
    /// <summary>
    /// This OleDbDataAdapter class will throw a not implemented exception when ever an object is created.
    /// This implementation is added to solve compilation issues faced when moving the plugin from .Net Framework to .Net Core
    /// as OleDbDataAdapter is not available in .Net Core.
    /// </summary>
    public class OleDbDataAdapter : Common.DbDataAdapter
    {
        public OleDbDataAdapter(string selectCommandText, string selectConnectionString)
        {
            throw new NotImplementedException("This functionality is not yet implemented for .Net core!!");
        }
    }
}
