/*
 * Provides the bullet and no-number list styles, whose labels are always empty.
 * UnorderedListStyleType returns string.Empty from GetString and leaves only Id to its subclasses.
 * NoneType supplies two singletons that differ only in Id. DiscType, RoundType and SquareType each
 * hold one instance behind a private constructor, so Id is the only thing that tells these styles
 * apart.
 */
namespace Mindscape.SilverlightElements.Internal
{
    public abstract class UnorderedListStyleType : IListStyleType
    {
        /// <summary>
        /// The number is ignored, so any value, including zero or a negative, gives an empty
        /// string.
        /// </summary>
        public string GetString(int number)
        {
            return string.Empty;
        }

        public abstract string Id { get; }
    }

    public abstract class NoneType : UnorderedListStyleType
    {
        public class NoNumbers : NoneType
        {
            public override string Id
            {
                get
                {
                    return "NoNumbers";
                }
            }
        }

        public class NoBullets : NoneType
        {
            public override string Id
            {
                get
                {
                    return "NoBullets";
                }
            }
        }

        /// <summary>
        /// Because this constructor is private, only the nested NoNumbers and NoBullets classes can
        /// derive from NoneType.
        /// </summary>
        private NoneType()
        { }

        private static NoneType _numbersInstance = new NoNumbers();
        private static NoneType _bulletsInstance = new NoBullets();

        public static NoneType NoNumbersInstance
        {
            get { return _numbersInstance; }
        }

        public static NoneType NoBulletsInstance
        {
            get { return _bulletsInstance; }
        }
    }

    public class DiscType : UnorderedListStyleType
    {
        /// <summary>
        /// With the constructor private, Instance is the only way to obtain a DiscType.
        /// </summary>
        private DiscType()
        { }

        private static DiscType _instance = new DiscType();

        public static DiscType Instance
        {
            get { return _instance; }
        }

        public override string Id
        {
            get { return "Disc"; }
        }
    }

    public class RoundType : UnorderedListStyleType
    {
        private RoundType()
        { }

        private static RoundType _instance = new RoundType();

        public static RoundType Instance
        {
            get { return _instance; }
        }

        public override string Id
        {
            get { return "Round"; }
        }
    }

    public class SquareType : UnorderedListStyleType
    {
        private SquareType()
        { }

        private static SquareType _instance = new SquareType();

        public static SquareType Instance
        {
            get { return _instance; }
        }

        public override string Id
        {
            get { return "Square"; }
        }
    }
}
