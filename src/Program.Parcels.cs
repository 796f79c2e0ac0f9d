/*
 * Copies legacy parcel rows from the SQL Server table tbl_ThuaRuong into the PostgreSQL table
 * core.Parcel, upserting by Id. Before reading any parcels it loads the ID sets of every
 * referenced table from both databases, so each foreign key is checked in memory rather than by a
 * query per row. Rows whose own ID or contract cannot be resolved are skipped. Optional references
 * that fail their checks are written as null, some with an entry sent to invalidFkWriter through
 * LogInvalidReferenceAsync. All upserts share one PostgreSQL transaction that is committed only
 * after the whole loop, and the method returns how many rows were upserted and how many were
 * skipped.
 */
using Npgsql;
using System.Data.SqlClient;
using static Dapper.SqlMapper;

partial class Program
{
    /// <summary>
    /// The method neither opens nor disposes either connection. It flushes invalidFkWriter but does
    /// not close it, so the caller keeps ownership of all three.
    /// </summary>
    internal static async Task<(int ParcelCount, int SkippedParcelCount)> MigrateParcelsAsync(NpgsqlConnection pgsqlConnection, SqlConnection mssqlConnection, StreamWriter invalidFkWriter)
    {
        Console.WriteLine("Migrating Parcels...");
        // IDs that exist in the legacy contract table. A parcel whose HopDongID is absent here is
        // dropped without any log entry.
        var sourceParcelContractIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_HopDong")).ToHashSet();
        var validContractIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM core.Contract")).ToHashSet();
        // Only non-deleted contracts get a code here, while validContractIds also includes deleted
        // ones. A parcel on a deleted contract therefore still migrates, but its code is built
        // with a null contract code.
        var contractCodeLookup = (await pgsqlConnection.QueryAsync("SELECT id, code FROM core.contract WHERE isdeleted = FALSE;")).ToDictionary(row => (int)row.id, row => (string)row.code);
        var validFieldStationIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.FieldStation")).ToHashSet();
        var validExtensionOfficerIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.ExtensionOfficer")).ToHashSet();
        var validPlantingMethodIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.PlantingMethod")).ToHashSet();
        var validRoadConditionIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.RoadCondition")).ToHashSet();
        var validPlantingPurposeIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.PlantingPurpose")).ToHashSet();
        var validRaiVuIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.RaiVu")).ToHashSet();
        // These source-side sets separate two cases. A legacy value that never had a source row is
        // nulled silently. A value that existed in the source but is missing from the target is
        // nulled and logged.
        var sourceRoadConditionIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_HienTrangGiaoThong")).ToHashSet();
        var sourcePlantingPurposeIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_MucDichTrong")).ToHashSet();
        var sourceExtensionOfficerIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_DanhMucCanBoNongVu")).ToHashSet();
        // The target sets from here down are used by checks that null an unknown value without
        // writing any log entry.
        var validParcelConditionIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM planning.ParcelCondition")).ToHashSet();
        var validFallowReasonIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM planning.FallowReason")).ToHashSet();
        var validSoilTypeIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.SoilType")).ToHashSet();
        var validSeedVarietyIdsForParcel = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.SeedVariety")).ToHashSet();
        var validStagingYardIdsForParcel = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM logistics.StagingYard")).ToHashSet();
        var sourceStagingYardIdsForParcel = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_BaiTapKet")).ToHashSet();

        // ── Parcels ──
        var parcels = mssqlConnection.Query(@"
        SELECT 
            tr.ID, tr.HopDongID, tr.ThonID, tr.MaThuaRuong, tr.SoHieuKeUoc, tr.DienTich,
            tr.TramNongVuID AS StationId, tr.KieuTrongID AS PlantingMethodId, tr.HienTrangGiaoThong AS RoadConditionId,
            tr.MucDichID AS PlantingPurposeId, tr.RaiVuID AS RaiVuId, tr.CanBoNongVuID AS ExtensionOfficerId,
            gm.ID AS SeedVarietyId, ld.ID AS LandTypeId, vt.ID AS SeasonId,
            tr.NgayTrong as NgayTrongFull,
            tr.NangSuatDuKien, tr.SanLuongDuKien, tr.TrangThai,
            tr.SoBanDieuTra, tr.NgayThuHoachDuKien, tr.XuDong,
            tr.DienTichDangKy, tr.NangSuatDangKy, tr.SanLuongDangKy,
            tr.TinhTrang, tr.SoPhieuChat, tr.PheCanhID,
            tr.NangSuatDuKien1, tr.SanLuongDuKien1,
            tr.DienTichPheCanh, tr.DienTichChatGiong, tr.SanLuongChatGiong, tr.NangSuatChatGiong, tr.DienTichDuKienChatGiong,
            tr.TrangThaiDangKy, tr.ThoiGianDangKy, tr.XuDongDangKy,
            tr.NoteModify, tr.NguyenNhanphecanh,
            tr.LoaiDatDangKyID, tr.GiongMiaDangKyID, tr.KieuTrongDangKyID,
            tr.DuongVanChuyenID,
            tr.BaiTapKetID
        FROM tbl_ThuaRuong tr
        LEFT JOIN tbl_GiongMia gm ON tr.GiongMiaID = gm.ID
        LEFT JOIN tbl_LoaiDat ld ON tr.LoaiDatID = ld.ID
        LEFT JOIN tbl_VuTrong vt ON tr.VuTrongID = vt.ID");

        // migratedParcelCount counts every executed upsert, whether it inserted a new row or
        // updated an existing one.
        int migratedParcelCount = 0;
        int skippedParcelCount = 0;
        // One transaction spans every upsert. If any statement throws, await using disposes it
        // uncommitted, so no parcel from this run is kept.
        await using var parcelTransaction = await pgsqlConnection.BeginTransactionAsync();

        // Each row is a dynamic Dapper record. Fields are cast to object before being passed to
        // the helpers, so those calls bind statically instead of through dynamic dispatch.
        foreach (var parcel in parcels)
        {
            // A null or non-positive ID cannot serve as the key, so the row is skipped. The raw
            // value is logged as both the row key and the offending value.
            int? parcelId = ToNullableInt((object)parcel.ID);
            if (parcelId == null || parcelId <= 0)
            {
                skippedParcelCount++;
                await LogInvalidReferenceAsync(invalidFkWriter, "core.Parcel", (object)parcel.ID, "Id", (object)parcel.ID, "Legacy parcel row has an invalid ID");
                continue;
            }

            // A null HopDongID, or one missing from the legacy contract table, counts as orphaned
            // source data and is skipped silently. Only contracts that exist in the source but are
            // missing from the target are logged, in the next check.
            int? contractId = ParseNullableInt((object)parcel.HopDongID);
            if (contractId == null || !sourceParcelContractIds.Contains(contractId.Value))
            {
                skippedParcelCount++;
                continue;
            }

            // The contract exists in the source but not in core.Contract, so the parcel cannot be
            // inserted and is counted as skipped.
            if (!validContractIds.Contains(contractId.Value))
            {
                skippedParcelCount++;
                await LogInvalidReferenceAsync(invalidFkWriter, "core.Parcel", parcelId.Value, "ContractId", (object)parcel.HopDongID, "Missing referenced core.Contract in target or null legacy HopDongID");
                continue;
            }

            // Station, planting method and RaiVu are checked only against the target. An unknown
            // value is logged and then nulled, so the parcel itself still migrates.
            int? stationId = ParseNullableInt((object)parcel.StationId);
            if (stationId != null && !validFieldStationIds.Contains(stationId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "core.Parcel", parcelId.Value, "StationId", stationId.Value, "Legacy TramNongVuID does not exist in ref.FieldStation");
                stationId = null;
            }

            int? plantingMethodId = ToNullableInt((object)parcel.PlantingMethodId);
            if (plantingMethodId != null && !validPlantingMethodIds.Contains(plantingMethodId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "core.Parcel", parcelId.Value, "PlantingMethodId", plantingMethodId.Value, "Legacy KieuTrongID does not exist in ref.PlantingMethod");
                plantingMethodId = null;
            }

            // Two-tier check. For example, value 5 absent from tbl_HienTrangGiaoThong is nulled
            // with no log. If 5 is present there but missing from ref.RoadCondition, it is logged
            // and then nulled.
            int? roadConditionId = ParseNullableInt((object)parcel.RoadConditionId);
            if (roadConditionId != null && !sourceRoadConditionIds.Contains(roadConditionId.Value))
            {
                roadConditionId = null;
            }
            else if (roadConditionId != null && !validRoadConditionIds.Contains(roadConditionId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "core.Parcel", parcelId.Value, "RoadConditionId", roadConditionId.Value, "Legacy HienTrangGiaoThong does not exist in ref.RoadCondition");
                roadConditionId = null;
            }

            // Same two-tier rule as the road condition: first tbl_MucDichTrong, then
            // ref.PlantingPurpose, with logging only in the second case.
            int? plantingPurposeId = ToNullableInt((object)parcel.PlantingPurposeId);
            if (plantingPurposeId != null && !sourcePlantingPurposeIds.Contains(plantingPurposeId.Value))
            {
                plantingPurposeId = null;
            }
            else if (plantingPurposeId != null && !validPlantingPurposeIds.Contains(plantingPurposeId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "core.Parcel", parcelId.Value, "PlantingPurposeId", plantingPurposeId.Value, "Legacy MucDichID does not exist in ref.PlantingPurpose");
                plantingPurposeId = null;
            }

            int? raiVuId = ToNullableInt((object)parcel.RaiVuId);
            if (raiVuId != null && !validRaiVuIds.Contains(raiVuId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "core.Parcel", parcelId.Value, "RaiVuId", raiVuId.Value, "Legacy RaiVuID does not exist in ref.RaiVu");
                raiVuId = null;
            }

            // Same two-tier rule again: tbl_DanhMucCanBoNongVu first, then ref.ExtensionOfficer.
            int? extensionOfficerId = ParseNullableInt((object)parcel.ExtensionOfficerId);
            if (extensionOfficerId != null && !sourceExtensionOfficerIds.Contains(extensionOfficerId.Value))
            {
                extensionOfficerId = null;
            }
            else if (extensionOfficerId != null && !validExtensionOfficerIds.Contains(extensionOfficerId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "core.Parcel", parcelId.Value, "ExtensionOfficerId", extensionOfficerId.Value, "Legacy CanBoNongVuID does not exist in ref.ExtensionOfficer");
                extensionOfficerId = null;
            }

            // TryGetValue leaves contractCode null when the contract is deleted in the target.
            // BuildParcelCode receives that null together with the legacy code, the parcel ID and
            // the survey number.
            contractCodeLookup.TryGetValue(contractId.Value, out var contractCode);
            // The name is built from the legacy survey number, with the already built code passed
            // as the second input.
            string parcelCode = BuildParcelCode((object)parcel.MaThuaRuong, contractCode, parcelId.Value, (object)parcel.SoHieuKeUoc);
            string parcelName = BuildParcelName((object)parcel.SoHieuKeUoc, parcelCode);

            // These five references are nulled with no log entry when the target table lacks the
            // value. The registered planting method reuses the same ref.PlantingMethod set that
            // plantingMethodId uses.
            int? conditionId = ToNullableInt((object)parcel.TinhTrang);
            if (conditionId != null && !validParcelConditionIds.Contains(conditionId.Value))
                conditionId = null;
            int? fallowReasonId = ToNullableInt((object)parcel.PheCanhID);
            if (fallowReasonId != null && !validFallowReasonIds.Contains(fallowReasonId.Value))
                fallowReasonId = null;
            int? registeredLandTypeId = ToNullableInt((object)parcel.LoaiDatDangKyID);
            if (registeredLandTypeId != null && !validSoilTypeIds.Contains(registeredLandTypeId.Value))
                registeredLandTypeId = null;
            int? registeredSeedVarietyId = ToNullableInt((object)parcel.GiongMiaDangKyID);
            if (registeredSeedVarietyId != null && !validSeedVarietyIdsForParcel.Contains(registeredSeedVarietyId.Value))
                registeredSeedVarietyId = null;
            int? registeredPlantingMethodId = ToNullableInt((object)parcel.KieuTrongDangKyID);
            if (registeredPlantingMethodId != null && !validPlantingMethodIds.Contains(registeredPlantingMethodId.Value))
                registeredPlantingMethodId = null;
            // Both note sources are nullable, so the checks below use null-conditional access
            // before trimming.
            string? noteModify = (string)parcel.NoteModify;
            string? fallowCause = (string)parcel.NguyenNhanphecanh;
            // The first non-blank text wins, with the fallow cause taking priority. For example, a
            // fallowCause of "  " trims to length 0, so a NoteModify of "moved" becomes the note.
            // If both are null or blank, the note is null. The stored value is the untrimmed
            // original string.
            string? note = fallowCause?.Trim().Length > 0 ? fallowCause : (noteModify?.Trim().Length > 0 ? noteModify : null);

            // The transport route is passed through without any existence check against either
            // database.
            int? transportRouteId = ToNullableInt((object)parcel.DuongVanChuyenID);

            // The staging yard must exist in both tbl_BaiTapKet and logistics.StagingYard. For
            // example, legacy 7 found in the source but not in the target becomes null. No log
            // entry is written in either failing case.
            int? legacyStagingYardId = ToNullableInt((object)parcel.BaiTapKetID);
            int? stagingYardId = legacyStagingYardId == null || !sourceStagingYardIdsForParcel.Contains(legacyStagingYardId.Value) || !validStagingYardIdsForParcel.Contains(legacyStagingYardId.Value)
                ? null
                : legacyStagingYardId.Value;

            // Upsert keyed on Id, so rerunning the migration overwrites earlier rows. Every mapped
            // column is replaced and UpdatedAt/UpdatedBy are set, while CreatedBy is written only
            // on first insert. Seed variety, land type and season come from the LEFT JOINs, so
            // they are null when the legacy row points at nothing, and they are not checked
            // against any target set. Numeric and date fields are passed through as read.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO core.Parcel (Id, ContractId, Code, Name, Area, SeedVarietyId, LandTypeId, StationId, PlantingMethodId, RoadConditionId, PlantingPurposeId, RaiVuId, ExtensionOfficerId, SeasonId, PlantingDate, ExpectedYield, Status,
                SurveyNo, ExpectedHarvestDate, ExpectedProduction, RowDirection, RegisteredArea, RegisteredYield, RegisteredProduction,
                ConditionId, CuttingSlipNo, FallowReasonId,
                ExpectedYield2, ExpectedProduction2,
                FallowArea, SeedCutArea, SeedCutProduction, SeedCutYield, SeedCutExpectedArea,
                RegistrationStatus, RegistrationDate, RegisteredRowDirection,
                Note, RegisteredLandTypeId, RegisteredSeedVarietyId, RegisteredPlantingMethodId, TransportRouteId, StagingYardId,
                CreatedBy)
              VALUES (@Id, @ContractId, @Code, @Name, @Area, @SeedVarietyId, @LandTypeId, @StationId, @PlantingMethodId, @RoadConditionId, @PlantingPurposeId, @RaiVuId, @ExtensionOfficerId, @SeasonId, @PlantingDate, @ExpectedYield, @Status,
                @SurveyNo, @ExpectedHarvestDate, @ExpectedProduction, @RowDirection, @RegisteredArea, @RegisteredYield, @RegisteredProduction,
                @ConditionId, @CuttingSlipNo, @FallowReasonId,
                @ExpectedYield2, @ExpectedProduction2,
                @FallowArea, @SeedCutArea, @SeedCutProduction, @SeedCutYield, @SeedCutExpectedArea,
                @RegistrationStatus, @RegistrationDate, @RegisteredRowDirection,
                @Note, @RegisteredLandTypeId, @RegisteredSeedVarietyId, @RegisteredPlantingMethodId, @TransportRouteId, @StagingYardId,
                'DataMigrator-v3')
              ON CONFLICT (Id) DO UPDATE SET
                ContractId = EXCLUDED.ContractId,
                Code = EXCLUDED.Code,
                Name = EXCLUDED.Name,
                Area = EXCLUDED.Area,
                SeedVarietyId = EXCLUDED.SeedVarietyId,
                LandTypeId = EXCLUDED.LandTypeId,
                StationId = EXCLUDED.StationId,
                PlantingMethodId = EXCLUDED.PlantingMethodId,
                RoadConditionId = EXCLUDED.RoadConditionId,
                PlantingPurposeId = EXCLUDED.PlantingPurposeId,
                RaiVuId = EXCLUDED.RaiVuId,
                ExtensionOfficerId = EXCLUDED.ExtensionOfficerId,
                SeasonId = EXCLUDED.SeasonId,
                PlantingDate = EXCLUDED.PlantingDate,
                ExpectedYield = EXCLUDED.ExpectedYield,
                Status = EXCLUDED.Status,
                SurveyNo = EXCLUDED.SurveyNo,
                ExpectedHarvestDate = EXCLUDED.ExpectedHarvestDate,
                ExpectedProduction = EXCLUDED.ExpectedProduction,
                RowDirection = EXCLUDED.RowDirection,
                RegisteredArea = EXCLUDED.RegisteredArea,
                RegisteredYield = EXCLUDED.RegisteredYield,
                RegisteredProduction = EXCLUDED.RegisteredProduction,
                ConditionId = EXCLUDED.ConditionId,
                CuttingSlipNo = EXCLUDED.CuttingSlipNo,
                FallowReasonId = EXCLUDED.FallowReasonId,
                ExpectedYield2 = EXCLUDED.ExpectedYield2,
                ExpectedProduction2 = EXCLUDED.ExpectedProduction2,
                FallowArea = EXCLUDED.FallowArea,
                SeedCutArea = EXCLUDED.SeedCutArea,
                SeedCutProduction = EXCLUDED.SeedCutProduction,
                SeedCutYield = EXCLUDED.SeedCutYield,
                SeedCutExpectedArea = EXCLUDED.SeedCutExpectedArea,
                RegistrationStatus = EXCLUDED.RegistrationStatus,
                RegistrationDate = EXCLUDED.RegistrationDate,
                RegisteredRowDirection = EXCLUDED.RegisteredRowDirection,
                Note = EXCLUDED.Note,
                RegisteredLandTypeId = EXCLUDED.RegisteredLandTypeId,
                RegisteredSeedVarietyId = EXCLUDED.RegisteredSeedVarietyId,
                RegisteredPlantingMethodId = EXCLUDED.RegisteredPlantingMethodId,
                TransportRouteId = EXCLUDED.TransportRouteId,
                StagingYardId = EXCLUDED.StagingYardId,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v3';",
                new { Id = parcelId.Value, ContractId = contractId.Value, Code = parcelCode, Name = parcelName,
                      Area = parcel.DienTich, SeedVarietyId = parcel.SeedVarietyId, LandTypeId = parcel.LandTypeId, StationId = stationId, PlantingMethodId = plantingMethodId,
                      RoadConditionId = roadConditionId, PlantingPurposeId = plantingPurposeId, RaiVuId = raiVuId, ExtensionOfficerId = extensionOfficerId, SeasonId = parcel.SeasonId, PlantingDate = parcel.NgayTrongFull, ExpectedYield = parcel.NangSuatDuKien, Status = parcel.TrangThai,
                      SurveyNo = (string)parcel.SoBanDieuTra, ExpectedHarvestDate = parcel.NgayThuHoachDuKien, ExpectedProduction = parcel.SanLuongDuKien, RowDirection = (string)parcel.XuDong,
                      RegisteredArea = parcel.DienTichDangKy, RegisteredYield = parcel.NangSuatDangKy, RegisteredProduction = parcel.SanLuongDangKy,
                      ConditionId = conditionId, CuttingSlipNo = ToNullableInt((object)parcel.SoPhieuChat), FallowReasonId = fallowReasonId,
                      ExpectedYield2 = parcel.NangSuatDuKien1, ExpectedProduction2 = parcel.SanLuongDuKien1,
                      FallowArea = parcel.DienTichPheCanh, SeedCutArea = parcel.DienTichChatGiong, SeedCutProduction = parcel.SanLuongChatGiong, SeedCutYield = parcel.NangSuatChatGiong, SeedCutExpectedArea = parcel.DienTichDuKienChatGiong,
                      RegistrationStatus = ToNullableInt((object)parcel.TrangThaiDangKy), RegistrationDate = parcel.ThoiGianDangKy, RegisteredRowDirection = (string)parcel.XuDongDangKy,
                      Note = note, RegisteredLandTypeId = registeredLandTypeId, RegisteredSeedVarietyId = registeredSeedVarietyId, RegisteredPlantingMethodId = registeredPlantingMethodId, TransportRouteId = transportRouteId, StagingYardId = stagingYardId }, transaction: parcelTransaction);
            
            // Progress is printed each time the upsert count reaches a multiple of 10,000, for
            // example after the 20,000th row.
            migratedParcelCount++;
            if (migratedParcelCount % 10000 == 0) Console.WriteLine($"  Parcel progress: {migratedParcelCount:N0} rows migrated...");
        }
        // The single commit comes after all rows. Until then, other sessions see none of this
        // run's changes to core.Parcel.
        await parcelTransaction.CommitAsync();
        // Flushing after the commit pushes buffered log entries to the writer's stream. An
        // exception earlier in the method skips this flush.
        await invalidFkWriter.FlushAsync();

        // The skipped count covers only rows dropped for a bad ID or contract. Rows whose optional
        // references were nulled still count as migrated.
        return (migratedParcelCount, skippedParcelCount);
    }
}
