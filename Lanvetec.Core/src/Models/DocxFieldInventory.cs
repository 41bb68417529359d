/*
 * Describes the fill-in regions found in a .docx form. Each DocxFieldRegion records where a region
 * sits, its label and context, its kind, its option boxes and its final status. DocxFieldInventory
 * collects the regions and derives its coverage counts from each region's Classified flag, and
 * StructuralCoverageReport holds tallied counts and a pass flag.
 */
namespace Lanvetec.Core.Models;

/// <summary>字段区域语义区分。</summary>
public enum DocxRegionType
{
    LabelValueCell,
    InlineBlank,
    SeparateBlankCell,
    UnderlineFillSlot,
    OptionCheckbox,
    BooleanQuestion,
    ChoiceQuestion,
    FillableTable,
    InstructionLine,
    SectionHeading,
    SignatureField,
    DateField,
    EditableTableRow,
    TemplateScoringRegion,
    UnknownFillable,
    // V2.0 Document Fill Studio（原 FormModels.Enums.cs 的同名枚举）
    TextField, FreeTextArea, CheckboxOption, NumberedChoice, ImageSlot,
    RepeatingRegion, SignatureManual, ExternalOwner,
    // 填表管线其余的区域类型
    DateGroup, TextLimited, SmallTable, CheckboxGroup, ChoiceSingle, ChoiceMulti, SealLineArea,
    LegacyForm, Unsupported, DocxRepeatableRow,
    // 清单构建器（DocxInventoryBuilder）、填表管线与界面对同一类区域的其他叫法
    Open = TextField, TextInput = TextField, DocxTextCell = TextField,
    Date = DateField, DocxDateField = DateField,
    LongText = FreeTextArea, FreeText = FreeTextArea, DocxMultilineTextBlock = FreeTextArea,
    Checkbox = ChoiceSingle, DocxCheckboxOption = CheckboxOption, DocxNumberedOption = NumberedChoice,
    Image = ImageSlot, Photo = ImageSlot, PhotoSlot = ImageSlot, PhotoPlaceholder = ImageSlot, DocxPhotoSlot = ImageSlot,
    Signature = SignatureManual, ManualOnly = SignatureManual, DocxSignatureArea = SignatureManual,
    OrganizationOwned = ExternalOwner, OrganizationOpinion = ExternalOwner, DocxThirdPartyArea = ExternalOwner,
    Unknown = UnknownFillable, UnknownDocx = UnknownFillable,
}

public sealed class DocxOptionItem
{
    public string Text { get; set; } = "";
    /// <summary>
    /// Defaults to the empty box character □. SymParagraphIndex and SymRunIndex hold the paragraph
    /// and run index of the symbol.
    /// </summary>
    public string BoxChar { get; set; } = "□";
    public int SymParagraphIndex { get; set; }
    public int SymRunIndex { get; set; }
    public bool IsGroupHeader { get; set; }
}

/// <summary>每个字段区域的处理记录。</summary>
public sealed class DocxFieldRegion
{
    public string FieldId { get; set; } = "";
    public string DocumentPosition { get; set; } = "";
    /// <summary>
    /// The -1 defaults mark table, row, cell and paragraph indexes that have not been set.
    /// </summary>
    public int TableIndex { get; set; } = -1;
    public int Row { get; set; } = -1;
    public int Cell { get; set; } = -1;
    public int ParagraphIndex { get; set; } = -1;
    public string LabelText { get; set; } = "";
    public string RawLabelText { get; set; } = "";
    public string ContextText { get; set; } = "";
    public DocxRegionType RegionType { get; set; } = DocxRegionType.UnknownFillable;
    public string ExpectedInput { get; set; } = "text";
    public bool MergedAnchor { get; set; }
    public bool VerticalMergeStart { get; set; }
    public string WritableTarget { get; set; } = "";
    /// <summary>
    /// Target size in EMUs, the Office Open XML unit of 914400 per inch.
    /// </summary>
    public long TargetWidthEmu { get; set; }
    public long TargetHeightEmu { get; set; }
    public List<DocxOptionItem> Options { get; set; } = new();
    /// <summary>
    /// Regions start with the status FieldStatus.UserRequired.
    /// </summary>
    public FieldStatus FinalStatus { get; set; } = FieldStatus.UserRequired;
    public string FinalLabel { get; set; } = "";
    public bool Processed { get; set; }
    public bool Classified { get; set; }
    public bool Understood { get; set; }
}

/// <summary>字段区域总表视图。</summary>
public sealed class DocxFieldInventory
{
    public List<DocxFieldRegion> Regions { get; } = new();
    public string DocTitle { get; set; } = "";
    public string DocInstructions { get; set; } = "";
    /// <summary>
    /// All the counts are recomputed from Regions on each access. FullCoverage is false for an
    /// empty inventory. With 5 regions of which 4 are classified it is also false, and
    /// UnclassifiedRegions holds the one that is left.
    /// </summary>
    public int DetectedCount => Regions.Count;
    public int ClassifiedCount => Regions.Count(r => r.Classified);
    public bool FullCoverage => DetectedCount > 0 && ClassifiedCount == DetectedCount;
    public List<DocxFieldRegion> UnclassifiedRegions => Regions.Where(r => !r.Classified).ToList();
}

public sealed class StructuralCoverageReport
{
    public int DetectedRegions { get; set; }
    public int ClassifiedRegions { get; set; }
    public List<string> UnclassifiedDescriptions { get; } = new();
    public Dictionary<string, int> ByRegionType { get; } = new();
    public Dictionary<string, int> ByStatus { get; } = new();
    public bool CoveragePass { get; set; }
}
