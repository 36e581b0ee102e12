/*
 * Guest comment record on a photo; Created may be null.
 */
using System;

namespace NorreRo.Plugin.Moments
{
    public sealed record Comment(long Id, long PhotoId, long GuestId, string Text, string Status, DateTime? Created)
    {
        /// <summary>
        /// Case-sensitive ordinal match, so "Visible" or a null Status gives false.
        /// </summary>
        public bool Visible => Status == "visible";
    }
}
