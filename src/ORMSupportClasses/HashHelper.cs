namespace QuaraDor.Practices.ORMSupportClasses
{
    public static class HashHelper
    {
        /// <summary>
        /// Robert Sedgwick's hash over the hash codes of the values; a null value counts as 0.
        /// </summary>
        public static int RSHash(params object[] values)
        {
            const int b = 378551;
            int a = 63689;
            int hash = 0;

            unchecked
            {
                foreach (var value in values)
                {
                    // With one value the hash is just its hash code. With two values it is h1 *
                    // 63689 + h2, and the arithmetic wraps on overflow.
                    hash = hash * a + (value == null ? 0 : value.GetHashCode());
                    a = a * b;
                }
            }

            return hash;
        }
    }
}
