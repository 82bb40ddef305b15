using System.Collections.Generic;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// A dependency of a component (softpaq, recommendation) that is evaluated against the analysed system
  /// </summary>
  public interface IComponentDependency
  {
    /// <summary>
    /// Gets or sets the Type
    /// </summary>
    ComponentDependencyType Type { get; set; }

    /// <summary>
    /// Gets or sets the DisplayName
    /// </summary>
    string DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the DisplayNameLink
    /// </summary>
    string DisplayNameLink { get; set; }

    /// <summary>
    /// Gets or sets the LocalizedDisplayName
    /// </summary>
    ComponentDependency.DisplayNameLocalized LocalizedDisplayName { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the dependency is met (null: cannot be evaluated)
    /// </summary>
    bool? IsMet { get; set; }

    /// <summary>
    /// Gets or sets the sub-dependencies
    /// </summary>
    List<IComponentDependency> Dependencies { get; set; }

    /// <summary>
    /// Evaluates the dependency against the recommendations of the analysed system
    /// </summary>
    bool? Evaluate(Recommendations recommendations);
  }
}
