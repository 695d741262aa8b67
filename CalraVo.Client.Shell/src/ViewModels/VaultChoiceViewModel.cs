using System;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>One vault in the host editor's <i>Vault</i> picker.</summary>
internal sealed record VaultChoiceViewModel(Guid VaultId, string Name, bool IsPersonal)
{
   /// <summary>
   /// A personal vault shows its bare name, and any other vault gets " · SHARED", such as "Team ·
   /// SHARED".
   /// </summary>
   internal string Display => this.IsPersonal ? this.Name : this.Name + " · SHARED";
}
