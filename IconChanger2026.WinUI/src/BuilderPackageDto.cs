/*
 * Data shapes carried as JSON between the WinUI editor and the CoreHost helper. A package holds a
 * name, a description, an optional default wallpaper id, an optional cursor, its rows and its
 * wallpapers. BuilderRowDto also raises PropertyChanged for IconPath, PreviewPath and IsSelected.
 * It uses System.Text.Json deserialization callbacks so that a PreviewPath read from JSON is not
 * wiped when IconPath is set in the same read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
namespace IconChanger2026.WinUI;
public sealed class BuilderPackageDto
{
 public string Name{get;set;}="";
 public string Description{get;set;}="";
 public string? DefaultWallpaperId{get;set;}
 public EditorCursorDto? Cursor{get;set;}
 public List<BuilderRowDto> Rows{get;set;}=new();
 public List<EditorWallpaperDto> Wallpapers{get;set;}=new();
}
public sealed class EditorWallpaperDto{public string Id{get;set;}="";public string Name{get;set;}="";public string Path{get;set;}="";}
public sealed class EditorCursorDto{public string Name{get;set;}="";public string InfPath{get;set;}="";public List<string> Files{get;set;}=new();}
/// <summary>One portable row shared by XAML bindings and CoreHost's runtime package model.</summary>
public sealed class BuilderRowDto : INotifyPropertyChanged,IJsonOnDeserializing,IJsonOnDeserialized
{
 public string Id{get;set;}="";
 public string Section{get;set;}="";
 public int SectionOrder{get;set;}
 public string TargetName{get;set;}="";
 public string ActualTarget{get;set;}="";
 public string Match{get;set;}="";
 private string? _iconPath,_previewPath;private bool _isSelected,_deserializing;
 /// <summary>
 /// Assigning the same path returns early without notifying. A new path set outside deserialization
 /// nulls PreviewPath, which raises its own PropertyChanged before IconPath's notification.
 /// </summary>
 public string? IconPath{get=>_iconPath;set{if(_iconPath==value)return;_iconPath=value;if(!_deserializing)PreviewPath=null;Notify();}}
 public string? PreviewPath{get=>_previewPath;set{_previewPath=value;Notify();}}
 public int Score{get;set;}
 public string Status{get;set;}="";
 public bool IsSelected{get=>_isSelected;set{_isSelected=value;Notify();}}
 public bool English{get;set;}
 public string DefinitionCategory{get;set;}="";
 public string DefinitionTarget{get;set;}="";
 public string DefinitionVariant{get;set;}="base";
 public string DefinitionKind{get;set;}="";
 public string? DefinitionTargetPath{get;set;}
 public string? DefinitionAppUserModelId{get;set;}
 public string DefinitionNameDe{get;set;}="";
 public string DefinitionNameEn{get;set;}="";
 public string DefinitionLocator{get;set;}="";
 public int DefinitionMinimumEditionRank{get;set;}=5;
 public string[] DefinitionAliases{get;set;}=[];
 public event PropertyChangedEventHandler? PropertyChanged;
 /// <summary>
 /// Set just before System.Text.Json fills the properties and cleared afterwards, so an IconPath
 /// coming from JSON keeps the PreviewPath the JSON carried, whichever of the two is read first.
 /// </summary>
 void IJsonOnDeserializing.OnDeserializing()=>_deserializing=true;
 void IJsonOnDeserialized.OnDeserialized()=>_deserializing=false;
 /// <summary>
 /// CallerMemberName fills in the calling property's name, so each setter reports itself.
 /// </summary>
 private void Notify([CallerMemberName]string property=null!)=>PropertyChanged?.Invoke(this,new(property));
}
