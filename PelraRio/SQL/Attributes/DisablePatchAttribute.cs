using System;

namespace PelraRio.SQL.Attributes
{
    /// <summary>
    /// Marks a property that a JSON patch may not change; EntityPatch.ValidatePatchDoc rejects any
    /// operation on it. LocationExceptions lists the location ids for which the patch is still
    /// allowed. It stays null unless set, and ValidatePatchDoc then rejects the patch for every
    /// location.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DisablePatchAttribute : Attribute
    {
        public int[] LocationExceptions { get; set; }
    }
}
