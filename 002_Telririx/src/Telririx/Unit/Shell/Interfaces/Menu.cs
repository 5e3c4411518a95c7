/*
 * Defines the XML-serializable shape of a menu. A Menu holds attribute settings, image and file
 * names, a list of pages and an attract configuration. Each page lists menu items and navigation
 * items, and each item offers options and records the id of the selected one. Members marked
 * XmlAttribute become attributes of their element; the others, including the lists, become child
 * elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Telririx.Unit.Shell.Interfaces
{
  public class Menu
  {
    /// <summary>
    /// This is a public field rather than a property, but XmlSerializer still writes it as a child
    /// element.
    /// </summary>
    public string DefaultMenuPage;

    [XmlAttribute]
    public string Id { get; set; }
    [XmlAttribute]
    public bool FullReport { get; set; }
    /// <summary>
    /// XmlSerializer writes this DateTime attribute in xs:dateTime form.
    /// </summary>
    [XmlAttribute]
    public System.DateTime WhenChanged { get; set; }
    [XmlAttribute]
    public string Title { get; set; }
    [XmlAttribute]
    public string CategoryCode { get; set; }
    [XmlAttribute]
    public string DataportPrimaryCode { get; set; }
    [XmlAttribute]
    public string DataportCategoryCode { get; set; }
    [XmlAttribute]
    public int BactaMenuStyle { get; set; }
    [XmlAttribute]
    public string BactaMenuVersion { get; set; }

    [XmlAttribute]
    public string ResourceRoot { get; set; }
    [XmlAttribute]
    public string GuiFile { get; set; }

    public string MenuText { get; set; }
    
    public string BackgroundImage { get; set; }
    public string CollectButtonImage { get; set; }
    public string TransferButtonImage { get; set; }
    public string PayWithGptQrCodeImage { get; set; }
    public string SwfFile { get; set; }

    /// <summary>
    /// Not initialized here, so it stays null unless the XML or a caller supplies it.
    /// </summary>
    public List<MenuPage> MenuPages { get; set; }

    public AttractConfiguration AttractConfiguration { get; set; }    
  }

  public class MenuNavigationItem
  {
    [XmlAttribute]
    public string Id { get; set; }
    public string ButtonImage { get; set; }
    public string Action { get; set; }
    public string Tags { get; set; }
  }

  public class MenuItemOption
  {
    [XmlAttribute]
    public string Id { get; set; }
    public string Title { get; set; }
    public string AppId { get; set; }
    public string ButtonImage { get; set; }
    public string SashImage { get; set; }
  }

  public class MenuItem
  {
    [XmlAttribute]
    public string Id { get; set; }
    [XmlAttribute]
    public string Title { get; set; }
    /// <summary>
    /// Refers by Id to one entry in MenuItemOptions; nothing here checks that such an entry exists.
    /// </summary>
    [XmlAttribute]
    public string SelectedMenuItemOptionId { get; set; }
    public List<MenuItemOption> MenuItemOptions { get; set; }
  }

  public class MenuPage
  {
    [XmlAttribute]
    public string Id { get; set; }
    public List<MenuItem> MenuItems { get; set; }
    public List<MenuNavigationItem> MenuNavigationItems { get; set; }
  }


  public class AttractConfiguration
  {
    [XmlAttribute]
    public int SecondsBetweenAttracts { get; set; }
    public List<AttractItem> AttractItems { get; set; }
  }
}
