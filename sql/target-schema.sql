-- Target PostgreSQL schema for the data migrator, in its plainest working form: the tables
-- that the stages write, with the columns their INSERTs name (plus the audit columns that the
-- upserts stamp), and the tables that the stages only read, with just the columns they read.
-- The reference tables (ref.*, core.Contract, core.SugarCaneIntake, core.Investment) are
-- filled by the larger program; the migrator only reads them.

CREATE SCHEMA IF NOT EXISTS ref;
CREATE SCHEMA IF NOT EXISTS core;
CREATE SCHEMA IF NOT EXISTS logistics;
CREATE SCHEMA IF NOT EXISTS planning;
CREATE SCHEMA IF NOT EXISTS quality;
CREATE SCHEMA IF NOT EXISTS inventory;

CREATE TABLE ref.Village (Id integer PRIMARY KEY, CommuneId integer);
CREATE TABLE ref.Commune (Id integer PRIMARY KEY, DistrictId integer);
CREATE TABLE core.Contract (Id integer PRIMARY KEY, Code text, IsDeleted boolean);
CREATE TABLE ref.District (Id integer PRIMARY KEY);
CREATE TABLE ref.ExtensionOfficer (Id integer PRIMARY KEY);
CREATE TABLE ref.Season (Id integer PRIMARY KEY);
CREATE TABLE ref.FieldStation (Id integer PRIMARY KEY);
CREATE TABLE ref.PlantingMethod (Id integer PRIMARY KEY);
CREATE TABLE ref.RoadCondition (Id integer PRIMARY KEY);
CREATE TABLE ref.PlantingPurpose (Id integer PRIMARY KEY);
CREATE TABLE ref.RaiVu (Id integer PRIMARY KEY);
CREATE TABLE ref.SoilType (Id integer PRIMARY KEY);
CREATE TABLE ref.SeedVariety (Id integer PRIMARY KEY);
CREATE TABLE core.SugarCaneIntake (Id integer PRIMARY KEY);
CREATE TABLE core.Investment (Id integer PRIMARY KEY);

CREATE TABLE logistics.StagingYard (
    Id integer PRIMARY KEY,
    Code text,
    Name text,
    Description text,
    VillageId integer,
    CommuneId integer,
    DistrictId integer,
    ExtensionOfficerId integer,
    DistanceKm numeric,
    BaseRate numeric,
    EffectiveFrom timestamp,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE logistics.TransportRate (
    Id integer PRIMARY KEY,
    StagingYardId integer,
    SeasonId integer,
    ApplyBatchNo integer,
    EffectiveFrom timestamp,
    BaseRate numeric,
    MaterialRate numeric,
    MaterialRateEffectiveFrom timestamp,
    AdjustmentRate numeric,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE logistics.MaterialStagingYard (
    Id integer PRIMARY KEY,
    Code text,
    Name text,
    Description text,
    VillageId integer,
    CommuneId integer,
    DistrictId integer,
    ExtensionOfficerId integer,
    DistanceKm numeric,
    BaseRate numeric,
    EffectiveFrom timestamp,
    HighwayCode text,
    InnerAreaCode text,
    ZoneCode text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE logistics.MaterialTransportRate (
    Id integer PRIMARY KEY,
    MaterialStagingYardId integer,
    SeasonId integer,
    ApplyBatchNo integer,
    EffectiveFrom timestamp,
    Rate numeric,
    Description text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE logistics.TransportContract (
    Id integer PRIMARY KEY,
    Code text,
    ContractHolderName text,
    ContractDate timestamp,
    PhoneNumber text,
    Address text,
    Notes text,
    SeasonId integer,
    LegacyClusterId integer,
    NationalIdNo text,
    BankAccountNo text,
    TaxCode text,
    IsMigratedSeason boolean,
    NationalIdIssuedAt timestamp,
    NationalIdIssuedPlace text,
    Hometown text,
    BuyAtScale boolean,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE logistics.Vehicle (
    Id integer PRIMARY KEY,
    TransportContractId integer,
    SeasonId integer,
    Code text,
    LicensePlate text,
    DriverName text,
    VehicleType text,
    CapacityKg numeric,
    Notes text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE logistics.TransportMaterial (
    Id integer PRIMARY KEY,
    Code text,
    Name text,
    Unit text,
    Notes text,
    IsCashItem boolean,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE logistics.TransportAdvance (
    Id integer PRIMARY KEY,
    TransportContractId integer,
    VehicleId integer,
    TransportMaterialId integer,
    SeasonId integer,
    Quantity numeric,
    UnitPrice numeric,
    Amount numeric,
    AdvanceDate timestamp,
    VoucherNo text,
    IsSettled boolean,
    Description text,
    LegacyInternalLocationId integer,
    AmountInWords text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE logistics.TransportPaymentBatch (
    Id bigint PRIMARY KEY,
    LegacyBatchNo integer,
    SeasonId integer,
    BatchDate timestamp,
    Name text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE logistics.TransportPayment (
    Id integer PRIMARY KEY,
    TransportContractId integer,
    SeasonId integer,
    TransportPaymentBatchId bigint,
    PaymentDate timestamp,
    TotalAdvanceAmount numeric,
    TotalTransportAmount numeric,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE logistics.GeneralTransportRate (
    Id integer PRIMARY KEY,
    Name text,
    SeasonId integer,
    StagingYardId integer,
    ApplyBatchNo integer,
    EffectiveFrom timestamp,
    ExpiresAt timestamp,
    PreviousRate numeric,
    Rate numeric,
    AdjustmentValue numeric,
    SelectionValue bigint,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE logistics.TransportAdvanceReturn (
    Id integer PRIMARY KEY,
    TransportContractId integer,
    VehicleId integer,
    SeasonId integer,
    Amount numeric,
    ReceivedDate timestamp,
    VoucherNo text,
    Description text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE planning.ParcelCondition (
    Id integer PRIMARY KEY,
    Name text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE planning.ParcelApprovalStatus (
    Id integer PRIMARY KEY,
    Name text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE planning.FallowReason (
    Id integer PRIMARY KEY,
    Name text,
    Description text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE planning.CareActivity (
    Id integer PRIMARY KEY,
    Name text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE planning.ProductionPlan (
    Id integer PRIMARY KEY,
    SeasonId integer,
    PlanDate timestamp,
    StartAt timestamp,
    EndAt timestamp,
    AddedBy text,
    AddedAt timestamp,
    ModifiedBy text,
    ModifiedAt timestamp,
    IsLocked boolean,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE planning.ProductionPlanDetail (
    Id integer PRIMARY KEY,
    SeasonId integer,
    ProductionPlanId integer,
    LegacyRegionId integer,
    ExtensionOfficerId integer,
    CommuneId integer,
    TripCount integer,
    PlannedQuantity numeric,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE planning.PlannedCaneVolume (
    Id integer PRIMARY KEY,
    ContractId integer,
    CommuneId integer,
    FieldStationId integer,
    PlannedIntakeQuantity integer,
    CaneDate timestamp,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE planning.CaneDay (
    Id bigint PRIMARY KEY,
    CaneDate timestamp,
    ScaleCode integer,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE planning.VillageYieldForecast (
    Id integer PRIMARY KEY,
    EffectiveDate timestamp,
    ExpectedYield numeric,
    VillageId integer,
    SeasonId integer,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE quality.KcsCaneCondition (
    Id integer PRIMARY KEY,
    Name text,
    StatusText text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE quality.BrixConversion (
    Id integer PRIMARY KEY,
    Brix numeric,
    SpecificGravity numeric,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE quality.CcsRatio (
    Id integer PRIMARY KEY,
    CcsFrom numeric,
    CcsTo numeric,
    Ratio numeric,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE quality.CaneTrashRatioConfig (
    Id integer PRIMARY KEY,
    TrashRatio numeric,
    Coefficient numeric,
    ClassificationCoefficient numeric,
    TrailerWeight integer,
    IsCrushingYardAlertEnabled boolean,
    KValue integer,
    McValue integer,
    SampleCollectionTime integer,
    SampleProcessingTime integer,
    SampleDropTime integer,
    HighCcs numeric,
    LowCcs numeric,
    TubeNo integer,
    IsTtcReset boolean,
    CaneTruckWeight integer,
    MissingTtcReason text,
    MinimumDurationMinutes integer,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE quality.CcsAnalysis (
    Id bigint PRIMARY KEY,
    SugarCaneIntakeId integer,
    AnalysisCode text,
    CardNo text,
    TrashRatio numeric,
    Pol numeric,
    Brix numeric,
    Ap numeric,
    GBrix numeric,
    Purity numeric,
    Hsdc numeric,
    Ccs numeric,
    CValue numeric,
    PolMeasuredAt timestamp,
    BrixMeasuredAt timestamp,
    SampleDroppedAt timestamp,
    CcsCalculatedAt timestamp,
    AnalystName text,
    IsolationLevel integer,
    PolRead numeric,
    AngleCode text,
    SeasonId integer,
    SampleCollectedAt timestamp,
    SampleCollectionCompletedAt timestamp,
    LegacyUserId integer,
    LegacyStatus integer,
    OriginalBlob bytea,
    IsFirstPress boolean,
    HeldAt timestamp,
    ApprovedAt timestamp,
    NotifiedAt timestamp,
    PolA numeric,
    PolP numeric,
    PaymentCcs numeric,
    PaymentBrix numeric,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE quality.KcsAcceptance (
    Id integer PRIMARY KEY,
    SugarCaneIntakeId integer,
    Code text,
    WeighedAt timestamp,
    FieldStationId integer,
    VehicleNumber text,
    RawImpurity numeric,
    AdjustedImpurity numeric,
    TrashWeight numeric,
    CleanCaneWeight numeric,
    IntakeShift integer,
    LegacySeedVarietyId integer,
    LegacyConditionId integer,
    BurnedAt timestamp,
    IsCrushed boolean,
    YardCode text,
    BaleCount integer,
    LegacyEnteredByUserId integer,
    EnteredAt timestamp,
    CrushingStatus integer,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE quality.KcsCrushing (
    Id integer PRIMARY KEY,
    KcsAcceptanceId integer,
    CaneConditionId integer,
    CrushingAt timestamp,
    CrushingShift integer,
    LegacyMillWorkerUserId integer,
    CreatedDate timestamp,
    RawImpurity numeric,
    AdjustedImpurity numeric,
    EnteredAt timestamp,
    CaneStatusText text,
    IntakeShift integer,
    Code text,
    WeighedAt timestamp,
    FieldStationId integer,
    VehicleNumber text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE quality.KcsAnalysisResult (
    Id integer PRIMARY KEY,
    KcsCrushingId integer,
    Pol numeric,
    Brix numeric,
    ScaleCode text,
    Pe numeric,
    Tc numeric,
    FValue numeric,
    Ccs numeric,
    AnalysedAt timestamp,
    AnalysisShift integer,
    LegacyAnalystUserId integer,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE inventory.Material (
    Id integer PRIMARY KEY,
    LegacyInvestmentTypeId integer,
    Code text,
    Name text,
    Unit text,
    InvestmentForm integer,
    AllowsMultiple boolean,
    SortOrder integer,
    InterestRate numeric,
    TransportRatePercent numeric,
    DefaultUnitPrice numeric,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE inventory.MaterialWeighing (
    Id integer PRIMARY KEY,
    MaterialName text,
    VehicleNumber text,
    WeighedDate timestamp,
    WeighedInTime timestamp,
    WeighedOutTime timestamp,
    Unit text,
    GrossWeight numeric,
    TareWeight numeric,
    NetWeight numeric,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE inventory.Supplier (
    Id integer PRIMARY KEY,
    Code text,
    Name text,
    Phone text,
    Fax text,
    Address text,
    Description text,
    PriorityDebtDeduction boolean,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE inventory.StoreLocation (
    Id integer PRIMARY KEY,
    Name text,
    Description text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE inventory.GoodsCategory (
    Id integer PRIMARY KEY,
    Name text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE inventory.GoodsItem (
    Id integer PRIMARY KEY,
    GoodsCategoryId integer,
    Code text,
    Name text,
    IsSugar boolean,
    StandardPackaging numeric,
    ColorCode text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE inventory.MaterialIssue (
    Id integer PRIMARY KEY,
    Code text,
    LegacyIssueNo integer,
    IssueDate timestamp,
    ExtensionOfficerId integer,
    VehicleId integer,
    ExternalVehicleNumber text,
    RequestedQuantity numeric,
    GrossWeight numeric,
    VehicleWeight numeric,
    NetWeight numeric,
    UnitPrice numeric,
    TotalAmount numeric,
    TransportUnitPrice numeric,
    TransportAmount numeric,
    EntryAt timestamp,
    ExitAt timestamp,
    MaterialId integer,
    LegacyMaterialRefId integer,
    InvoiceWeight numeric,
    DeductionPercent numeric,
    IsWeighted boolean,
    SeasonId integer,
    StagingYardId integer,
    SplitFromIssueId integer,
    SplitBy text,
    AddedBy text,
    AddedAt timestamp,
    ModifiedBy text,
    ModifiedAt timestamp,
    IncludeTransportCost boolean,
    ActualWeight numeric,
    CaneTransportRatePercent numeric,
    Description text,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE inventory.MaterialReceipt (
    Id integer PRIMARY KEY,
    ContractId integer,
    MaterialIssueId integer,
    MaterialId integer,
    ReceiptDate timestamp,
    Quantity numeric,
    ActualQuantity numeric,
    UnitPrice numeric,
    TotalAmount numeric,
    InterestRate numeric,
    InterestStartDate timestamp,
    InstallmentNo integer,
    SeasonId integer,
    Description text,
    StagingYardId integer,
    TransportUnitPrice numeric,
    TransportAmount numeric,
    ExtensionOfficerId integer,
    IsTransferredToInvestment boolean,
    TransferUserName text,
    TransferredAt timestamp,
    IsDebtTransferred boolean,
    DebtTransferUserName text,
    DebtTransferredAt timestamp,
    OriginalReceiverName text,
    InvestmentId integer,
    CreatedByUserId integer,
    ModifiedByUserId integer,
    ModifiedAt timestamp,
    LegacyIssueId integer,
    Status integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);

CREATE TABLE core.Parcel (
    Id integer PRIMARY KEY,
    ContractId integer,
    Code text,
    Name text,
    Area numeric,
    SeedVarietyId integer,
    LandTypeId integer,
    StationId integer,
    PlantingMethodId integer,
    RoadConditionId integer,
    PlantingPurposeId integer,
    RaiVuId integer,
    ExtensionOfficerId integer,
    SeasonId integer,
    PlantingDate timestamp,
    ExpectedYield numeric,
    Status integer,
    SurveyNo text,
    ExpectedHarvestDate timestamp,
    ExpectedProduction numeric,
    RowDirection text,
    RegisteredArea numeric,
    RegisteredYield numeric,
    RegisteredProduction numeric,
    ConditionId integer,
    CuttingSlipNo integer,
    FallowReasonId integer,
    ExpectedYield2 numeric,
    ExpectedProduction2 numeric,
    FallowArea numeric,
    SeedCutArea numeric,
    SeedCutProduction numeric,
    SeedCutYield numeric,
    SeedCutExpectedArea numeric,
    RegistrationStatus integer,
    RegistrationDate timestamp,
    RegisteredRowDirection text,
    Note text,
    RegisteredLandTypeId integer,
    RegisteredSeedVarietyId integer,
    RegisteredPlantingMethodId integer,
    TransportRouteId integer,
    StagingYardId integer,
    CreatedBy text,
    UpdatedAt timestamp,
    UpdatedBy text
);
