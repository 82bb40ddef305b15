using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Serialization;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// Defines class ComponentDependency
  /// </summary>
  public class ComponentDependency
  {
    #region Classes

    /// <summary>
    /// Defines class DependencyORs
    /// </summary>
    internal class DependencyORs : IComponentDependency
    {
      /// <summary>
      /// Gets or sets the Type
      /// </summary>
      public ComponentDependencyType Type { get; set; }

      /// <summary>
      /// Gets or sets the DisplayNameLink
      /// </summary>
      public string DisplayNameLink { get; set; }

      /// <summary>
      /// Gets or sets the DisplayName
      /// </summary>
      public string DisplayName { get; set; }

      /// <summary>
      /// Gets or sets the LocalizedDisplayName
      /// </summary>
      public DisplayNameLocalized LocalizedDisplayName { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether IsMet
      /// </summary>
      public bool? IsMet { get; set; }

      /// <summary>
      /// Gets or sets the ComponentDependency
      /// </summary>
      public ComponentDependency ComponentDependency { get; set; }

      /// <summary>
      /// Gets or sets the Dependencies
      /// </summary>
      public List<IComponentDependency> Dependencies { get; set; }

      /// <summary>
      /// Gets or sets the KBDependencyItems
      /// </summary>
      public KnowledgeBase.KBDependencyItems[] KBDependencyItems { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="DependencyORs"/> class.
      /// </summary>
      public DependencyORs()
      {
        // An OR group. Its result turns true as soon as any child is met, after the shared all-of
        // evaluation has already run the children.
        Type = ComponentDependencyType.OR;
        // Each item wraps itself, so the shared logic in ComponentDependency reads and writes this
        // item's IsMet, DisplayName and Dependencies.
        ComponentDependency = new ComponentDependency(this);
      }

      /// <summary>
      /// TRUE if one of sub-dependencies is TRUE
      /// </summary>
      /// <param name="recommendations"></param>
      /// <returns></returns>
      public bool? Evaluate(Recommendations recommendations)
      {
        // The fixed label is reassigned on every call. The localization step inside the next call
        // can still replace it.
        DisplayName = "<Any of the following>";
        // Sets IsMet by all-of rules and evaluates the children. The loop below reads only their
        // stored IsMet values, and children after a null result keep whatever IsMet they had
        // before.
        ComponentDependency.Evaluate(recommendations);

        // If no child is true, the all-of result stays: false, or null when a child was undecided.
        // A null or empty list keeps true.
        if (Dependencies != null)
        {
          foreach (IComponentDependency depItem in Dependencies)
          {
            // Example: children false, true give IsMet true, although the shared step had set it
            // false.
            if (depItem.IsMet == true)
            {
              IsMet = true;
              break;
            }
          }
        }

        return IsMet;
      }
    }

    /// <summary>
    /// Defines class DependencyANDs
    /// </summary>
    internal class DependencyANDs : IComponentDependency
    {
      /// <summary>
      /// Gets or sets the Type
      /// </summary>
      public ComponentDependencyType Type { get; set; }

      /// <summary>
      /// Gets or sets the DisplayNameLink
      /// </summary>
      public string DisplayNameLink { get; set; }

      /// <summary>
      /// Gets or sets the DisplayName
      /// </summary>
      public string DisplayName { get; set; }

      /// <summary>
      /// Gets or sets the LocalizedDisplayName
      /// </summary>
      public DisplayNameLocalized LocalizedDisplayName { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether IsMet
      /// </summary>
      public bool? IsMet { get; set; }

      /// <summary>
      /// Gets or sets the ComponentDependency
      /// </summary>
      public ComponentDependency ComponentDependency { get; set; }

      /// <summary>
      /// Gets or sets the Dependencies
      /// </summary>
      public List<IComponentDependency> Dependencies { get; set; }

      /// <summary>
      /// Gets or sets the KBDependencyItems
      /// </summary>
      public KnowledgeBase.KBDependencyItems[] KBDependencyItems { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="DependencyANDs"/> class.
      /// </summary>
      public DependencyANDs()
      {
        // An AND group. The result is exactly the shared all-of evaluation of its children.
        Type = ComponentDependencyType.AND;
        ComponentDependency = new ComponentDependency(this);
      }

      /// <summary>
      /// TRUE if all of sub-dependencies is TRUE
      /// </summary>
      /// <param name="recommendations"></param>
      /// <returns></returns>
      public bool? Evaluate(Recommendations recommendations)
      {
        DisplayName = "<All of the following>";
        ComponentDependency.Evaluate(recommendations);
        // A null or empty child list yields true.
        return IsMet;
      }
    }

    /// <summary>
    /// Defines class CustomMessage
    /// </summary>
    public class CustomMessage : KnowledgeBase.CondItemCustomMessage, IComponentDependency
    {
      /// <summary>
      /// Gets or sets the Type
      /// </summary>
      [XmlIgnore]
      public ComponentDependencyType Type { get; set; }

      /// <summary>
      /// Gets or sets the DisplayNameLink
      /// </summary>
      [XmlAttribute]
      public string DisplayNameLink { get; set; }

      /// <summary>
      /// Gets or sets the DisplayName
      /// </summary>
      [XmlAttribute]
      public string DisplayName { get; set; }

      /// <summary>
      /// Gets or sets the LocalizedDisplayName
      /// </summary>
      [XmlElement("LocalizedDisplayName")]
      public DisplayNameLocalized LocalizedDisplayName { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether IsMet
      /// </summary>
      [XmlIgnore]
      public bool? IsMet { get; set; }

      /// <summary>
      /// Gets or sets the ComponentDependency
      /// </summary>
      [XmlIgnore]
      public ComponentDependency ComponentDependency { get; set; }

      /// <summary>
      /// Gets or sets the Dependencies
      /// </summary>
      [XmlIgnore]
      public List<IComponentDependency> Dependencies { get; set; }

      /// <summary>
      /// Gets or sets the KBDependencyItems
      /// </summary>
      [XmlElement("Dependencies")]
      public KnowledgeBase.KBDependencyItems[] KBDependencyItems { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="CustomMessage"/> class.
      /// </summary>
      public CustomMessage()
      {
        Type = ComponentDependencyType.CustomMessage;
        ComponentDependency = new ComponentDependency(this);
      }

      /// <summary>
      /// TRUE if custom message is tested to return TRUE (always FALSE).
      /// </summary>
      /// <param name="recommendations"></param>
      /// <returns></returns>
      public bool? Evaluate(Recommendations recommendations)
      {
        // Children are localized and evaluated first, so their own IsMet and names are set before
        // this item is cleared.
        ComponentDependency.Evaluate(recommendations);
        // Clearing IsMet makes this item undecided. A parent's shared evaluation stops at a null
        // child and becomes null itself.
        IsMet = null;
        bool modelIsMet = false;
        // Looking up DepId copies the referenced dependency's display name and link onto this
        // item, but only when that dependency is found and decided.
        ComponentDependency.Evaluate(DepId, this, recommendations, ref modelIsMet);
        return IsMet;
      }
    }

    /// <summary>
    /// Defines class DisplayNameLocalized
    /// </summary>
    public class DisplayNameLocalized : LocalizedMsg
    {
      /// <summary>
      /// Handle localization
      /// </summary>
      /// <param name="compDep">The comp dep<see cref="IComponentDependency"/></param>
      public void Localize(IComponentDependency compDep)
      {
        // apply only localization
        Localize();
        // An empty localized message keeps the current DisplayName, so a default set before
        // localization survives.
        if (!string.IsNullOrEmpty(DisplayMsg))
        {
          compDep.DisplayName = DisplayMsg;
        }
      }
    }

    /// <summary>
    /// Defines class BIOSSetting
    /// </summary>
    public class BIOSSetting : KnowledgeBase.CondItemBIOSSetting, IComponentDependency
    {
      /// <summary>
      /// Gets or sets the Type
      /// </summary>
      [XmlIgnore]
      public ComponentDependencyType Type { get; set; }

      /// <summary>
      /// Gets or sets the DisplayNameLink
      /// </summary>
      [XmlAttribute]
      public string DisplayNameLink { get; set; }

      /// <summary>
      /// Gets or sets the DisplayName
      /// </summary>
      [XmlAttribute]
      public string DisplayName { get; set; }

      /// <summary>
      /// Gets or sets the LocalizedDisplayName
      /// </summary>
      [XmlElement]
      public DisplayNameLocalized LocalizedDisplayName { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether IsMet
      /// </summary>
      [XmlIgnore]
      public bool? IsMet { get; set; }

      /// <summary>
      /// Gets or sets the ComponentDependency
      /// </summary>
      [XmlIgnore]
      public ComponentDependency ComponentDependency { get; set; }

      /// <summary>
      /// Gets or sets the Dependencies
      /// </summary>
      [XmlIgnore]
      public List<IComponentDependency> Dependencies { get; set; }

      /// <summary>
      /// Gets or sets the KBDependencyItems
      /// </summary>
      [XmlElement("Dependencies")]
      public KnowledgeBase.KBDependencyItems[] KBDependencyItems { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="BIOSSetting"/> class.
      /// </summary>
      public BIOSSetting()
      {
        Type = ComponentDependencyType.BIOSSetting;
        ComponentDependency = new ComponentDependency(this);
      }

      /// <summary>
      /// TRUE if system meets this BIOS setting.
      /// </summary>
      /// <param name="recommendations"></param>
      /// <returns></returns>
      public bool? Evaluate(Recommendations recommendations)
      {
        // A default label is built only when none was given and Name is present. Localization in
        // the shared evaluation can still override it.
        if (string.IsNullOrEmpty(DisplayName) && !string.IsNullOrEmpty(Name))
        {
          if (!string.IsNullOrEmpty(Value))
          {
            DisplayName = string.Format(Strings.BIOS_SETTING_NAME_VALUE_FMT, Name, Value);
          }
          else
          {
            DisplayName = string.Format(Strings.BIOS_SETTING_NAME_FMT, Name);
          }
        }

        ComponentDependency.Evaluate(recommendations);
        // The system check runs only when every child is met. A false or null child result is
        // returned unchanged.
        if (IsMet == true)
        {
          IsMet = IsTrue(this, recommendations);
        }

        return IsMet;
      }
    }

    /// <summary>
    /// Defines class Device
    /// </summary>
    public class Device : KnowledgeBase.CondItemDevice, IComponentDependency
    {
      /// <summary>
      /// Gets or sets the Type
      /// </summary>
      [XmlIgnore]
      public ComponentDependencyType Type { get; set; }

      /// <summary>
      /// Gets or sets the DisplayNameLink
      /// </summary>
      [XmlAttribute]
      public string DisplayNameLink { get; set; }

      /// <summary>
      /// Gets or sets the DisplayName
      /// </summary>
      [XmlAttribute]
      public string DisplayName { get; set; }

      /// <summary>
      /// Gets or sets the LocalizedDisplayName
      /// </summary>
      [XmlElement]
      public DisplayNameLocalized LocalizedDisplayName { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether IsMet
      /// </summary>
      [XmlIgnore]
      public bool? IsMet { get; set; }

      /// <summary>
      /// Gets or sets the ComponentDependency
      /// </summary>
      [XmlIgnore]
      public ComponentDependency ComponentDependency { get; set; }

      /// <summary>
      /// Gets or sets the Dependencies
      /// </summary>
      [XmlIgnore]
      public List<IComponentDependency> Dependencies { get; set; }

      /// <summary>
      /// Gets or sets the KBDependencyItems
      /// </summary>
      [XmlElement("Dependencies")]
      public KnowledgeBase.KBDependencyItems[] KBDependencyItems { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="Device"/> class.
      /// </summary>
      public Device()
      {
        Type = ComponentDependencyType.Device;
        ComponentDependency = new ComponentDependency(this);
      }

      /// <summary>
      /// TRUE if system has this device
      /// </summary>
      /// <param name="recommendations"></param>
      /// <returns></returns>
      public bool? Evaluate(Recommendations recommendations)
      {
        if (string.IsNullOrEmpty(DisplayName))
        {
          // Falls back to DeviceId, which may itself be empty.
          DisplayName = DeviceId;
        }
        ComponentDependency.Evaluate(recommendations);
        // The device check runs only when all children are met.
        if (IsMet == true)
        {
          IsMet = IsTrue(this, recommendations);
        }
        return IsMet;
      }
    }

    /// <summary>
    /// Defines class DotNetFramework
    /// </summary>
    public class DotNetFramework : KnowledgeBase.CondItemDotNetFramework, IComponentDependency
    {
      /// <summary>
      /// Gets or sets the Type
      /// </summary>
      [XmlIgnore]
      public ComponentDependencyType Type { get; set; }

      /// <summary>
      /// Gets or sets the DisplayNameLink
      /// </summary>
      [XmlAttribute]
      public string DisplayNameLink { get; set; }

      /// <summary>
      /// Gets or sets the DisplayName
      /// </summary>
      [XmlAttribute]
      public string DisplayName { get; set; }

      /// <summary>
      /// Gets or sets the LocalizedDisplayName
      /// </summary>
      [XmlElement]
      public DisplayNameLocalized LocalizedDisplayName { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether IsMet
      /// </summary>
      [XmlIgnore]
      public bool? IsMet { get; set; }

      /// <summary>
      /// Gets or sets the ComponentDependency
      /// </summary>
      [XmlIgnore]
      public ComponentDependency ComponentDependency { get; set; }

      /// <summary>
      /// Gets or sets the Dependencies
      /// </summary>
      [XmlIgnore]
      public List<IComponentDependency> Dependencies { get; set; }

      /// <summary>
      /// Gets or sets the KBDependencyItems
      /// </summary>
      [XmlElement("Dependencies")]
      public KnowledgeBase.KBDependencyItems[] KBDependencyItems { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="DotNetFramework"/> class.
      /// </summary>
      public DotNetFramework()
      {
        Type = ComponentDependencyType.DotNetFramework;
        ComponentDependency = new ComponentDependency(this);
      }

      /// <summary>
      /// TRUE if system meets .NET Framework requirement.
      /// </summary>
      /// <param name="recommendations"></param>
      /// <returns></returns>
      public bool? Evaluate(Recommendations recommendations)
      {
        if (string.IsNullOrEmpty(DisplayName))
        {
          // Example: with SP "1", the formatted version text gets " SP1" appended.
          DisplayName = string.Format(Strings.DOTNET_FRAMEWORK_VERSION_FMT, Version);
          if (!string.IsNullOrEmpty(SP))
          {
            DisplayName += string.Format(" SP{0}", SP);
          }
        }

        ComponentDependency.Evaluate(recommendations);
        if (IsMet == true)
        {
          // The .NET check is delegated to the system information held in recommendations, and
          // runs only when all children are met.
          IsMet = recommendations.InfoSystem.DotNetFramework.Evaluate(this, recommendations);
        }
        return IsMet;
      }
    }

    /// <summary>
    /// Defines class BIOS
    /// </summary>
    public class BIOS : KnowledgeBase.CondItemBIOS, IComponentDependency
    {
      /// <summary>
      /// Gets or sets the Type
      /// </summary>
      [XmlIgnore]
      public ComponentDependencyType Type { get; set; }

      /// <summary>
      /// Gets or sets the DisplayNameLink
      /// </summary>
      [XmlAttribute]
      public string DisplayNameLink { get; set; }

      /// <summary>
      /// Gets or sets the DisplayName
      /// </summary>
      [XmlAttribute]
      public string DisplayName { get; set; }

      /// <summary>
      /// Gets or sets the LocalizedDisplayName
      /// </summary>
      [XmlElement]
      public DisplayNameLocalized LocalizedDisplayName { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether IsMet
      /// </summary>
      [XmlIgnore]
      public bool? IsMet { get; set; }

      /// <summary>
      /// Gets or sets the ComponentDependency
      /// </summary>
      [XmlIgnore]
      public ComponentDependency ComponentDependency { get; set; }

      /// <summary>
      /// Gets or sets the Dependencies
      /// </summary>
      [XmlIgnore]
      public List<IComponentDependency> Dependencies { get; set; }

      /// <summary>
      /// Gets or sets the KBDependencyItems
      /// </summary>
      [XmlElement("Dependencies")]
      public KnowledgeBase.KBDependencyItems[] KBDependencyItems { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="BIOS"/> class.
      /// </summary>
      public BIOS()
      {
        Type = ComponentDependencyType.BIOS;
        ComponentDependency = new ComponentDependency(this);
      }

      /// <summary>
      /// TRUE if system has this BIOS installed.
      /// </summary>
      /// <param name="recommendations"></param>
      /// <returns></returns>
      public bool? Evaluate(Recommendations recommendations)
      {
        // Example: Version "01.02" gives the BIOS_VERSION text, a space, then "01.02". Without a
        // Version the name stays empty.
        if (string.IsNullOrEmpty(DisplayName) && !string.IsNullOrEmpty(Version))
        {
          DisplayName = string.Format("{0} {1}", Strings.BIOS_VERSION, Version);
        }

        ComponentDependency.Evaluate(recommendations);
        if (IsMet == true)
        {
          IsMet = IsTrue(this, recommendations);
        }

        return IsMet;
      }
    }

    /// <summary>
    /// Defines class QFE
    /// </summary>
    public class QFE : KnowledgeBase.CondItemQFE, IComponentDependency
    {
      /// <summary>
      /// Gets or sets the Type
      /// </summary>
      [XmlIgnore]
      public ComponentDependencyType Type { get; set; }

      /// <summary>
      /// Gets or sets the DisplayNameLink
      /// </summary>
      [XmlAttribute]
      public string DisplayNameLink { get; set; }

      /// <summary>
      /// Gets or sets the DisplayName
      /// </summary>
      [XmlAttribute]
      public string DisplayName { get; set; }

      /// <summary>
      /// Gets or sets the LocalizedDisplayName
      /// </summary>
      [XmlElement]
      public DisplayNameLocalized LocalizedDisplayName { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether IsMet
      /// </summary>
      [XmlIgnore]
      public bool? IsMet { get; set; }

      /// <summary>
      /// Gets or sets the ComponentDependency
      /// </summary>
      [XmlIgnore]
      public ComponentDependency ComponentDependency { get; set; }

      /// <summary>
      /// Gets or sets the Dependencies
      /// </summary>
      [XmlIgnore]
      public List<IComponentDependency> Dependencies { get; set; }

      /// <summary>
      /// Gets or sets the KBDependencyItems
      /// </summary>
      [XmlElement("Dependencies")]
      public KnowledgeBase.KBDependencyItems[] KBDependencyItems { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="QFE"/> class.
      /// </summary>
      public QFE()
      {
        Type = ComponentDependencyType.QFE;
        ComponentDependency = new ComponentDependency(this);
      }

      /// <summary>
      /// TRUE if system has this QFE installed
      /// </summary>
      /// <param name="recommendations"></param>
      /// <returns></returns>
      public bool? Evaluate(Recommendations recommendations)
      {
        if (string.IsNullOrEmpty(DisplayName))
        {
          // Id is taken even when empty; Softpaq below requires a non-empty Id.
          DisplayName = Id;
        }

        ComponentDependency.Evaluate(recommendations);
        if (IsMet == true)
        {
          IsMet = IsTrue(this, recommendations);
        }

        return IsMet;
      }
    }

    /// <summary>
    /// Defines class Softpaq
    /// </summary>
    public class Softpaq : KnowledgeBase.CondItemSoftpaq, IComponentDependency
    {
      /// <summary>
      /// Gets or sets the Type
      /// </summary>
      [XmlIgnore]
      public ComponentDependencyType Type { get; set; }

      /// <summary>
      /// Gets or sets the DisplayNameLink
      /// </summary>
      [XmlAttribute]
      public string DisplayNameLink { get; set; }

      /// <summary>
      /// Gets or sets the DisplayName
      /// </summary>
      [XmlAttribute]
      public string DisplayName { get; set; }

      /// <summary>
      /// Gets or sets the LocalizedDisplayName
      /// </summary>
      [XmlElement]
      public DisplayNameLocalized LocalizedDisplayName { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether IsMet
      /// </summary>
      [XmlIgnore]
      public bool? IsMet { get; set; }

      /// <summary>
      /// Gets or sets the ComponentDependency
      /// </summary>
      [XmlIgnore]
      public ComponentDependency ComponentDependency { get; set; }

      /// <summary>
      /// Gets or sets the Dependencies
      /// </summary>
      [XmlIgnore]
      public List<IComponentDependency> Dependencies { get; set; }

      /// <summary>
      /// Gets or sets the KBDependencyItems
      /// </summary>
      [XmlElement("Dependencies")]
      public KnowledgeBase.KBDependencyItems[] KBDependencyItems { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="Softpaq"/> class.
      /// </summary>
      public Softpaq()
      {
        Type = ComponentDependencyType.Softpaq;
        ComponentDependency = new ComponentDependency(this);
      }

      /// <summary>
      /// TRUE if system has this softpaq installed
      /// </summary>
      /// <param name="recommendations"></param>
      /// <returns></returns>
      public bool? Evaluate(Recommendations recommendations)
      {
        if (string.IsNullOrEmpty(DisplayName) && !string.IsNullOrEmpty(Id))
        {
          // A name is set only from a non-empty Id.
          DisplayName = Id;
        }

        ComponentDependency.Evaluate(recommendations);
        if (IsMet == true)
        {
          IsMet = IsTrue(this, recommendations);
        }

        return IsMet;
      }
    }

    /// <summary>
    /// Defines class InstalledSoftware
    /// </summary>
    public class InstalledSoftware : KnowledgeBase.CondItemSoftware, IComponentDependency
    {
      /// <summary>
      /// Gets or sets the Type
      /// </summary>
      [XmlIgnore]
      public ComponentDependencyType Type { get; set; }

      /// <summary>
      /// Gets or sets the DisplayNameLink
      /// </summary>
      [XmlAttribute]
      public string DisplayNameLink { get; set; }

      /// <summary>
      /// Gets or sets the DisplayName
      /// </summary>
      [XmlAttribute]
      public string DisplayName { get; set; }

      /// <summary>
      /// Gets or sets the LocalizedDisplayName
      /// </summary>
      [XmlElement]
      public DisplayNameLocalized LocalizedDisplayName { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether IsMet
      /// </summary>
      [XmlIgnore]
      public bool? IsMet { get; set; }

      /// <summary>
      /// Gets or sets the ComponentDependency
      /// </summary>
      [XmlIgnore]
      public ComponentDependency ComponentDependency { get; set; }

      /// <summary>
      /// Gets or sets the Dependencies
      /// </summary>
      [XmlIgnore]
      public List<IComponentDependency> Dependencies { get; set; }

      /// <summary>
      /// Gets or sets the KBDependencyItems
      /// </summary>
      [XmlElement("Dependencies")]
      public KnowledgeBase.KBDependencyItems[] KBDependencyItems { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="InstalledSoftware"/> class.
      /// </summary>
      public InstalledSoftware()
      {
        Type = ComponentDependencyType.Software;
        ComponentDependency = new ComponentDependency(this);
      }

      /// <summary>
      /// TRUE if system has this software installed.
      /// </summary>
      /// <param name="recommendations"></param>
      /// <returns></returns>
      public bool? Evaluate(Recommendations recommendations)
      {
        if (string.IsNullOrEmpty(DisplayName) && !string.IsNullOrEmpty(Name))
        {
          // Looks up a solution by name, registry key and upgrade code. Null means the name gets
          // no solution suffix.
          SolutionSoftpaq ss = recommendations.InfoInstalledSoftware.FindSolution(Name, RegKey, UpgradeCode);
          StringBuilder sb = new StringBuilder();

          // The label takes the form "Name [op] Version (ID: solution name)". Example: "Tool",
          // ">=", "2.0" with solution "sp1" named "Tool Suite" gives "Tool >= 2.0 (SP1: Tool
          // Suite)".
          sb.Append(Name);
          if (!string.IsNullOrEmpty(Version))
          {
            string value = ComparisonOpExtension.ToSymbol(Comparison);
            // An empty symbol drops the operator, giving "Tool 2.0".
            if (!string.IsNullOrEmpty(value))
            {
              sb.Append(' ');
              sb.Append(value);
            }
            sb.Append(' ');
            sb.Append(Version);
          }
          if (ss != null)
          {
            // The Id is upper-cased using the current culture.
            sb.AppendFormat(" ({0}", ss.Info.Id.ToUpper());
            // The solution name is shown only when it differs from Name ignoring case. If both are
            // "Tool", only "(SP1)" is appended.
            if (string.Compare(ss.Info.Name, Name, true) != 0)
            {
              sb.AppendFormat(": {0}", ss.Info.Name);
            }
            sb.Append(')');
          }

          DisplayName = sb.ToString();
        }

        ComponentDependency.Evaluate(recommendations);
        if (IsMet == true)
        {
          IsMet = IsTrue(this, recommendations);
        }

        return IsMet;
      }
    }

    #endregion Classes

    #region Properties

    /// <summary>
    /// Gets the Dependency
    /// </summary>
    public IComponentDependency Dependency { get; private set; }

    #endregion Properties

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="ComponentDependency"/> class.
    /// </summary>
    /// <param name="iCompDep">The iCompDep<see cref="IComponentDependency"/></param>
    public ComponentDependency(IComponentDependency iCompDep)
    {
      // The wrapped item whose properties the shared evaluation reads and writes.
      Dependency = iCompDep;
    }

    #endregion Constructor

    #region Methods

    /// <summary>
    /// Create dependencies based on the knowledge base item (kb)
    /// </summary>
    /// <param name="kb">The kb<see cref="KnowledgeBase.KBItem"/></param>
    public void SetupDependencies(KnowledgeBase.KBItem kb)
    {
      // Building the dependencies is delegated to the item's recommendation, with the wrapped item
      // as the target.
      kb.Recommendation.SetupDependencies(kb, Dependency);
    }

    /// <summary>
    /// Evaluate dependencies in a recursive way.
    /// </summary>
    /// <param name="recommendations"></param>
    public void Evaluate(Recommendations recommendations)
    {
      // handle custom value even not all dependencies are met
      if (Dependency.LocalizedDisplayName != null)
      {
        // Localization runs before the children are checked, so the display name is set even when
        // a dependency fails.
        Dependency.LocalizedDisplayName.Localize(Dependency);
      }

      // Starts true, so a null or empty child list counts as met.
      Dependency.IsMet = true; // optimistic

      if (Dependency.Dependencies != null)
      {
        foreach (IComponentDependency cd in Dependency.Dependencies)
        {
          // Each child is evaluated in order, which sets its own IsMet and display name.
          bool? result = cd.Evaluate(recommendations);
          if (result == null)
          {
            // An undecided child makes the whole item undecided and skips the remaining children.
            // Example: true, null, false gives null, and the third child is never evaluated.
            Dependency.IsMet = null;
            break;
          }
          if (result == false)
          {
            // A false child sets false, but the loop continues so the remaining children are still
            // evaluated. Example: true, false, true gives false.
            Dependency.IsMet = false;
          }
          else
          {
            // A true child never overturns an earlier false.
            if (Dependency.IsMet == null)
            {
              Dependency.IsMet = true;
            }
          }
        }
      }
    }

    /// <summary>
    /// FindDependency, evaluate it, then returns it if found!
    /// </summary>
    /// <param name="depId"></param>
    /// <param name="depType"></param>
    /// <param name="recommendations"></param>
    /// <returns></returns>
    private static KnowledgeBase.Dependency Evaluate(string depId, ComponentDependencyType depType, Recommendations recommendations)
    {
      // Stays null unless an entry with a matching non-empty Id and the same type is found.
      KnowledgeBase.Dependency match = null;

      // verify dependency for condition item
      foreach (var item in KnowledgeBase.Items.Dependencies)
      {
        // search LastModel
        if (!string.IsNullOrEmpty(item.Id) && (item.Type == depType) && (depId == item.Id))
        {
          // return already evaluated model?
          if (item.IsMet != null)
          {
            // Results are cached on the knowledge base entry and reused on later lookups without
            // re-evaluation.
            return item;
          }

          // found matched model id! and unevulated yet
          bool isMet = true;

          // The first matching entry is used; later entries with the same Id and type are ignored.
          match = item; // save for later
          if (item.Dependencies != null)
          {
            foreach (var model in item.Dependencies)
            {
              // Only an explicit false fails the entry. Null results count as met, and an entry
              // with no models is met.
              bool? result = model.Evaluate(recommendations, true);
              if (result == false)
              {
                isMet = false;
              }
            }
          }

          // Stored here so that later lookups return early.
          item.IsMet = isMet;
          break;
        }
      }

      return match;
    }

    /// <summary>
    /// Evaluate system's mode string using provided model_id
    /// </summary>
    /// <param name="depId"></param>
    /// <param name="dep"></param>
    /// <param name="recommendations"></param>
    /// <param name="isMet"></param>
    /// <returns>TRUE if model found & isMet has TRUE/FALSE value</returns>
    internal static bool Evaluate(string depId, IComponentDependency dep, Recommendations recommendations, ref bool isMet)
    {
      // An empty depId returns false and leaves isMet unchanged.
      if (!string.IsNullOrEmpty(depId))
      {
        var dependency = Evaluate(depId, dep.Type, recommendations);
        // A missing or undecided entry also leaves isMet and dep's names untouched.
        if (dependency != null && dependency.IsMet.HasValue)
        {
          // assign displayName/Link using the evaluated dependency if depId is used to refer it
          if (dependency.LocalizedDisplayName != null)
          {
            // Localized text is applied first; a non-empty DisplayName on the entry then overrides
            // it.
            dependency.LocalizedDisplayName.Localize(dep);
          }
          if (!string.IsNullOrEmpty(dependency.DisplayName))
          {
            dep.DisplayName = dependency.DisplayName;
          }
          if (!string.IsNullOrEmpty(dependency.DisplayNameLink))
          {
            dep.DisplayNameLink = dependency.DisplayNameLink;
          }

          // isMet is written only on this path.
          isMet = dependency.IsMet.Value;
          return true;
        }
      }

      return false;
    }
    #endregion Methods
  }
}
