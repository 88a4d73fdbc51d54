using RalveVex.Core;using UnityEngine;
namespace RalveVex.Rendering {public interface IHeraldryTarget{string DisplayName{get;} bool CanApply(out string reason); bool Apply(HeraldrySelection selection,out string reason); bool RestoreOriginal(out string reason); Texture2D Preview(HeraldrySelection selection); HeraldrySelection SavedSelection{get;}}}
