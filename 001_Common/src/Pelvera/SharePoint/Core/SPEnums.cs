namespace Pelvera.SharePoint.Core
{
    /// <summary>
    /// How a context signs in; the numbers are the GUI's authentication choices: Windows,
    /// forms-based and Office 365.
    /// </summary>
    public enum SPAuthenticationMode
    {
        Default = 0,
        Online = 1,
        MsOnline = 2
    }

    /// <summary>
    /// Server version, numbered by the major version the server reports.
    /// </summary>
    public enum SPVersionFamily
    {
        Unknown = 0,
        SharePoint2007 = 12,
        SharePoint2010 = 14,
        SharePoint2013 = 15,
        SharePoint2016 = 16
    }

    /// <summary>
    /// Lowest server version of a feature, on the SPVersionFamily scale.
    /// </summary>
    public enum SharePointFromVersion
    {
        SharePoint2013 = 15
    }

    /// <summary>
    /// Kind of list, numbered as SharePoint's BaseType.
    /// </summary>
    public enum SPBaseType
    {
        GenericList = 0,
        DocumentLibrary = 1
    }
}
