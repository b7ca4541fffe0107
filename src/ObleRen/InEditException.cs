using System;

namespace ObleRen
{
    /// <summary>
    /// Excel refuses calls while a cell is being edited.
    /// </summary>
    public class InEditException : Exception
    {
        public InEditException(Exception innerException)
            : base(Resource.FingertipResource.System_ShouldExitEditCell, innerException)
        {
        }
    }
}
