namespace BigIntegerLibrary
{
    /// <summary>
    /// This abstracts out the representation of the number's sign.
    /// </summary>
    enum Sign
    {
        /// <summary>
        /// Positive is zero, so a default or zero-initialised Sign reads as Positive.
        /// </summary>
        Positive = 0,
        Negative = 1,
    }
}
