/*
 * Holds a choice's Id and Name; ToString supplies the Name that list controls display.
 */
internal class BoxChoice
{
    #region Fields

    public string Id;
    public string Name;

    #endregion

    #region Methods

    /// <summary>
    /// Windows Forms list controls display each item's ToString text.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }

    #endregion
}
