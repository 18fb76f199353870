namespace PelraRio.Common.Utilities
{
    public static class EntityPatchExtensions
    {
        /// <summary>
        /// Extension form of EntityPatch.CopyLikeFields: copies the source's like-named properties
        /// into self and returns self, e.g. entity.CopyLikeFields(request).
        /// </summary>
        public static T CopyLikeFields<T>(this T self, object source)
        {
            return EntityPatch.CopyLikeFields(self, source, false);
        }
    }
}
