using System;

namespace RALRAREX.Editor
{
    /// <summary>
    /// The tag of a lexer match: the style of the matched text and the style in effect after it
    /// (indexes into ViewMode.TextStyles, -1 = the default style).
    /// </summary>
    public struct StyleTransition : IEquatable<StyleTransition>
    {
        public readonly int MatchStyle;
        public readonly int FollowStyle;

        public StyleTransition(int matchStyle, int followStyle)
        {
            MatchStyle = matchStyle;
            FollowStyle = followStyle;
        }

        public bool Equals(StyleTransition other)
        {
            return MatchStyle == other.MatchStyle && FollowStyle == other.FollowStyle;
        }

        public override bool Equals(object obj)
        {
            return obj is StyleTransition && Equals((StyleTransition)obj);
        }

        public override int GetHashCode()
        {
            return MatchStyle * 31 + FollowStyle;
        }
    }
}
