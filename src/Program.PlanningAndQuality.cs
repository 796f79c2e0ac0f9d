/*
 * Copies planning and quality tables from the SQL Server source into the PostgreSQL planning and
 * quality schemas, one table after another, each row as an upsert keyed on Id so that a rerun
 * updates rows instead of duplicating them. Id sets read up front from both databases let each
 * foreign key be checked in memory. Where a source set is consulted, a key absent from its own
 * source table is nulled silently, while a key the source has but the target lacks is written
 * through LogInvalidReferenceAsync to invalidFkWriter and then nulled. Target id sets for tables
 * filled here (production plans, KCS acceptances, cane conditions, crushings) are read only after
 * those tables are written, so the steps must keep this order. Two tables are streamed and
 * committed in 10,000-row transactions; the others are buffered and written one autocommitted
 * statement per row.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Npgsql;

internal partial class Program
{
    /// <summary>
    /// The method never opens or closes either connection, but pgsqlConnection must be open by the
    /// time BeginTransactionAsync is called for the batched steps. An exception in any step ends
    /// the method and skips the steps after it. Rows from earlier steps and earlier committed
    /// batches stay in the target.
    /// </summary>
    internal static async Task MigratePlanningAndQualityAsync(NpgsqlConnection pgsqlConnection, SqlConnection mssqlConnection, StreamWriter invalidFkWriter)
    {
        // These target id sets are loaded once, before anything is written. They cover only tables
        // this method never writes, so they stay accurate for the whole run.
        HashSet<int> validContractIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM core.Contract")).ToHashSet();
        HashSet<int> validSeasonIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.Season")).ToHashSet();
        HashSet<int> validExtensionOfficerIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.ExtensionOfficer")).ToHashSet();
        HashSet<int> validCommuneIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.Commune")).ToHashSet();
        HashSet<int> validVillageIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.Village")).ToHashSet();
        HashSet<int> validFieldStationIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.FieldStation")).ToHashSet();
        HashSet<int> validSugarCaneIntakeIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM core.SugarCaneIntake")).ToHashSet();

        // These source id sets let the checks below tell a key that already dangles in the source
        // from one the target lacks. The source is only read, never written, so
        // sourceProductionPlanIds still matches tbl_KeHoachSanLuong after that table is copied.
        HashSet<int> sourceContractIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_HopDong")).ToHashSet();
        HashSet<int> sourceSeasonIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_VuTrong")).ToHashSet();
        HashSet<int> sourceExtensionOfficerIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_DanhMucCanBoNongVu")).ToHashSet();
        HashSet<int> sourceCommuneIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_Xa")).ToHashSet();
        HashSet<int> sourceVillageIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_Thon")).ToHashSet();
        HashSet<int> sourceSugarCaneIntakeIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_NhapMia")).ToHashSet();
        HashSet<int> sourceProductionPlanIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_KeHoachSanLuong")).ToHashSet();

        Console.WriteLine("Migrating Parcel Conditions...");
        // Lookup tables with no foreign keys are buffered whole by QueryAsync. Each row is sent as
        // its own statement, which commits on its own because no transaction is passed.
        var parcelConditions = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ID, Ten
        FROM tbl_TinhTrangThuaRuong");
        int migratedParcelConditionCount = 0;
        // Each count tallies upserts, not inserts, so a rerun reports updated rows as well as new
        // ones.
        foreach (var parcelCondition in parcelConditions)
        {
            // ON CONFLICT (Id) keeps the source Id. On a rerun it rewrites Name and Status and
            // stamps UpdatedAt and UpdatedBy, while CreatedBy keeps the value from the first
            // insert. A null Ten becomes a name built from the id, so ID 7 gives
            // "ParcelCondition-7".
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO planning.ParcelCondition
                (Id, Name, Status, CreatedBy)
              VALUES
                (@Id, @Name, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Name = EXCLUDED.Name,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = parcelCondition.ID, Name = parcelCondition.Ten?.ToString() ?? ("ParcelCondition-" + parcelCondition.ID), Status = 1 });
            migratedParcelConditionCount++;
        }
        Console.WriteLine($"Migrated {migratedParcelConditionCount} parcel conditions.");
        Console.WriteLine("Migrating Parcel Approval Statuses...");
        // Approval statuses follow the same pattern as parcel conditions; a null Ten falls back to
        // "ParcelApprovalStatus-" plus the id.
        var parcelApprovalStatuses = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ID, Ten
        FROM tbl_TrangThaiDuyetThuaRuong");
        int migratedParcelApprovalStatusCount = 0;
        foreach (var parcelApprovalStatus in parcelApprovalStatuses)
        {
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO planning.ParcelApprovalStatus
                (Id, Name, Status, CreatedBy)
              VALUES
                (@Id, @Name, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Name = EXCLUDED.Name,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = parcelApprovalStatus.ID, Name = parcelApprovalStatus.Ten?.ToString() ?? ("ParcelApprovalStatus-" + parcelApprovalStatus.ID), Status = 1 });
            migratedParcelApprovalStatusCount++;
        }
        Console.WriteLine($"Migrated {migratedParcelApprovalStatusCount} parcel approval statuses.");
        Console.WriteLine("Migrating Fallow Reasons...");
        // Fallow reasons take their name from LyDoPheCanh, with a "FallowReason-" fallback when it
        // is null. GhiChu is copied unchanged into Description and may stay null.
        var fallowReasons = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ID, LyDoPheCanh, GhiChu
        FROM tbl_PheCanh");
        int migratedFallowReasonCount = 0;
        foreach (var fallowReason in fallowReasons)
        {
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO planning.FallowReason
                (Id, Name, Description, Status, CreatedBy)
              VALUES
                (@Id, @Name, @Description, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Name = EXCLUDED.Name,
                Description = EXCLUDED.Description,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = fallowReason.ID, Name = fallowReason.LyDoPheCanh?.ToString() ?? ("FallowReason-" + fallowReason.ID), Description = fallowReason.GhiChu, Status = 1 });
            migratedFallowReasonCount++;
        }
        Console.WriteLine($"Migrated {migratedFallowReasonCount} fallow reasons.");
        Console.WriteLine("Migrating Care Activities...");
        // Care activities repeat the parcel-condition pattern, with "CareActivity-" plus the id as
        // the fallback name.
        var careActivities = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ID, Ten
        FROM tbl_NoiDungChamSoc");
        int migratedCareActivityCount = 0;
        foreach (var careActivity in careActivities)
        {
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO planning.CareActivity
                (Id, Name, Status, CreatedBy)
              VALUES
                (@Id, @Name, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Name = EXCLUDED.Name,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = careActivity.ID, Name = careActivity.Ten?.ToString() ?? ("CareActivity-" + careActivity.ID), Status = 1 });
            migratedCareActivityCount++;
        }
        Console.WriteLine($"Migrated {migratedCareActivityCount} care activities.");
        Console.WriteLine("Migrating Production Plans...");
        // Production plans must be written before their details, because the details' plan check
        // uses a set read from planning.ProductionPlan after this loop.
        var productionPlans = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ID, VuTrongID, NgayKeHoach, ThoiGianBatDau, ThoiGianKetThuc, AddBy, DateAdd, ModifyBy, DateModify, KhongChe
        FROM tbl_KeHoachSanLuong");
        int migratedProductionPlanCount = 0;
        foreach (var productionPlan in productionPlans)
        {
            // Only SeasonId is checked, and only against the target set. Every season id missing
            // from ref.Season is therefore logged, including one that tbl_VuTrong lacks as well.
            int? seasonId = ToNullableInt(productionPlan.VuTrongID);
            if (seasonId.HasValue && !validSeasonIds.Contains(seasonId.Value))
            {
                // The log entry records target table, source row id, column, offending value and
                // reason. The key is then nulled so the row is still written.
                await LogInvalidReferenceAsync(invalidFkWriter, "planning.ProductionPlan", productionPlan.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                seasonId = null;
            }

            // KhongChe becomes IsLocked true only when it converts to 1; 0, 2 or NULL all give
            // false. The cast to object binds ToNullableInt at compile time, so the comparison
            // yields a plain bool rather than a dynamic value.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO planning.ProductionPlan
                (Id, SeasonId, PlanDate, StartAt, EndAt, AddedBy, AddedAt, ModifiedBy, ModifiedAt, IsLocked, Status, CreatedBy)
              VALUES
                (@Id, @SeasonId, @PlanDate, @StartAt, @EndAt, @AddedBy, @AddedAt, @ModifiedBy, @ModifiedAt, @IsLocked, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                SeasonId = EXCLUDED.SeasonId,
                PlanDate = EXCLUDED.PlanDate,
                StartAt = EXCLUDED.StartAt,
                EndAt = EXCLUDED.EndAt,
                AddedBy = EXCLUDED.AddedBy,
                AddedAt = EXCLUDED.AddedAt,
                ModifiedBy = EXCLUDED.ModifiedBy,
                ModifiedAt = EXCLUDED.ModifiedAt,
                IsLocked = EXCLUDED.IsLocked,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = productionPlan.ID, SeasonId = seasonId, PlanDate = productionPlan.NgayKeHoach, StartAt = productionPlan.ThoiGianBatDau, EndAt = productionPlan.ThoiGianKetThuc, AddedBy = productionPlan.AddBy, AddedAt = productionPlan.DateAdd, ModifiedBy = productionPlan.ModifyBy, ModifiedAt = productionPlan.DateModify, IsLocked = ToNullableInt((object)productionPlan.KhongChe) == 1, Status = 1 });
            migratedProductionPlanCount++;
        }
        Console.WriteLine($"Migrated {migratedProductionPlanCount} production plans.");
        // This set is read after the upserts above so that plans migrated just now count as valid.
        // Reading it earlier would, on an empty target, log and null every plan reference in the
        // details.
        HashSet<int> validProductionPlanIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM planning.ProductionPlan")).ToHashSet();
        Console.WriteLine("Migrating Production Plan Details...");
        // With buffered: false, rows arrive as the loop reads them instead of being loaded all at
        // once. The open reader holds mssqlConnection until the loop ends, so no other command can
        // run on it meanwhile unless MARS is enabled; that is why the loop uses only the in-memory
        // sets. ORDER BY ID makes batch boundaries follow id order.
        var productionPlanDetails = mssqlConnection.Query(@"
        SELECT ID, VuTrongID, KeHoachID, VungNguyenLieuID, CBDBID, XaID, SoChuyen, SanLuong
        FROM tbl_KeHoachSanLuong_ChiTiet
        ORDER BY ID", buffered: false);
        int migratedProductionPlanDetailCount = 0;
        // One constant sets both the rows per transaction and the rows between progress lines.
        const int productionPlanDetailBatchSize = 10000;
        // This counter counts rows in the open transaction and returns to 0 after each commit,
        // while migratedProductionPlanDetailCount keeps the running total.
        int pendingProductionPlanDetailBatchCount = 0;
        // Every upsert in the loop is sent on this transaction, so a batch becomes visible in the
        // target only when it commits.
        NpgsqlTransaction productionPlanDetailTransaction = await pgsqlConnection.BeginTransactionAsync();
        try
        {
            foreach (var productionPlanDetail in productionPlanDetails)
            {
                // Reference columns are checked below, while LegacyRegionId is stored without any
                // check.
                int? seasonId = ToNullableInt(productionPlanDetail.VuTrongID);
                // The season check has two stages. An id absent from tbl_VuTrong already dangled
                // in the source and is nulled without a log line; an id present there but missing
                // from ref.Season is logged and nulled. For example, a VuTrongID of 12 found in
                // neither set gives a null SeasonId and no log entry.
                if (seasonId.HasValue && !sourceSeasonIds.Contains(seasonId.Value))
                {
                    seasonId = null;
                }
                else if (seasonId.HasValue && !validSeasonIds.Contains(seasonId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "planning.ProductionPlanDetail", productionPlanDetail.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                    seasonId = null;
                }

                // The plan key is checked against the source plan set first, then against
                // validProductionPlanIds, which was read after the plans were upserted.
                int? productionPlanId = ToNullableInt(productionPlanDetail.KeHoachID);
                if (productionPlanId.HasValue && !sourceProductionPlanIds.Contains(productionPlanId.Value))
                {
                    productionPlanId = null;
                }
                else if (productionPlanId.HasValue && !validProductionPlanIds.Contains(productionPlanId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "planning.ProductionPlanDetail", productionPlanDetail.ID, "ProductionPlanId", productionPlanId.Value, "Referenced planning.ProductionPlan does not exist in target");
                    productionPlanId = null;
                }

                // The extension officer key uses the same two-stage check, against
                // tbl_DanhMucCanBoNongVu and then ref.ExtensionOfficer.
                int? extensionOfficerId = ToNullableInt(productionPlanDetail.CBDBID);
                if (extensionOfficerId.HasValue && !sourceExtensionOfficerIds.Contains(extensionOfficerId.Value))
                {
                    extensionOfficerId = null;
                }
                else if (extensionOfficerId.HasValue && !validExtensionOfficerIds.Contains(extensionOfficerId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "planning.ProductionPlanDetail", productionPlanDetail.ID, "ExtensionOfficerId", extensionOfficerId.Value, "Referenced ref.ExtensionOfficer does not exist in target");
                    extensionOfficerId = null;
                }

                // The commune key uses the same two-stage check, against tbl_Xa and then
                // ref.Commune.
                int? communeId = ToNullableInt(productionPlanDetail.XaID);
                if (communeId.HasValue && !sourceCommuneIds.Contains(communeId.Value))
                {
                    communeId = null;
                }
                else if (communeId.HasValue && !validCommuneIds.Contains(communeId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "planning.ProductionPlanDetail", productionPlanDetail.ID, "CommuneId", communeId.Value, "Referenced ref.Commune does not exist in target");
                    communeId = null;
                }

                // Passing the transaction ties each upsert to the current batch. ON CONFLICT lets
                // a rerun after a failure rewrite rows from batches that had already committed,
                // without duplicating them.
                await pgsqlConnection.ExecuteAsync(@"INSERT INTO planning.ProductionPlanDetail
                    (Id, SeasonId, ProductionPlanId, LegacyRegionId, ExtensionOfficerId, CommuneId, TripCount, PlannedQuantity, Status, CreatedBy)
                  VALUES
                    (@Id, @SeasonId, @ProductionPlanId, @LegacyRegionId, @ExtensionOfficerId, @CommuneId, @TripCount, @PlannedQuantity, @Status, 'DataMigrator-v1')
                  ON CONFLICT (Id) DO UPDATE SET
                    SeasonId = EXCLUDED.SeasonId,
                    ProductionPlanId = EXCLUDED.ProductionPlanId,
                    LegacyRegionId = EXCLUDED.LegacyRegionId,
                    ExtensionOfficerId = EXCLUDED.ExtensionOfficerId,
                    CommuneId = EXCLUDED.CommuneId,
                    TripCount = EXCLUDED.TripCount,
                    PlannedQuantity = EXCLUDED.PlannedQuantity,
                    Status = EXCLUDED.Status,
                    UpdatedAt = NOW(),
                    UpdatedBy = 'DataMigrator-v1';", new { Id = productionPlanDetail.ID, SeasonId = seasonId, ProductionPlanId = productionPlanId, LegacyRegionId = ToNullableInt(productionPlanDetail.VungNguyenLieuID), ExtensionOfficerId = extensionOfficerId, CommuneId = communeId, TripCount = productionPlanDetail.SoChuyen, PlannedQuantity = productionPlanDetail.SanLuong, Status = 1 }, productionPlanDetailTransaction);
                // Both counters rise together, and only the pending one is reset, so the progress
                // check and the commit check fire on the same rows.
                migratedProductionPlanDetailCount++;
                pendingProductionPlanDetailBatchCount++;

                // With 25,000 rows, progress prints at 10,000 and 20,000.
                if (migratedProductionPlanDetailCount % productionPlanDetailBatchSize == 0)
                {
                    Console.WriteLine($"  Production plan detail progress: {migratedProductionPlanDetailCount:N0} rows migrated...");
                }

                // The transaction commits once it holds 10,000 rows. For example, with 25,000
                // rows, commits happen here after rows 10,000 and 20,000, and the last 5,000
                // commit after the loop. A failure at row 15,000 keeps the first 10,000 rows and
                // rolls back rows 10,001 to 15,000.
                if (pendingProductionPlanDetailBatchCount >= productionPlanDetailBatchSize)
                {
                    // The committed transaction is disposed before a new one replaces it in the
                    // variable. That way the catch block only ever disposes the batch still open.
                    await productionPlanDetailTransaction.CommitAsync();
                    await productionPlanDetailTransaction.DisposeAsync();
                    productionPlanDetailTransaction = await pgsqlConnection.BeginTransactionAsync();
                    pendingProductionPlanDetailBatchCount = 0;
                }
            }
        }
        catch
        {
            // Disposing the uncommitted transaction rolls back the open batch and frees the
            // connection before the error goes on.
            await productionPlanDetailTransaction.DisposeAsync();
            // throw; rethrows the original exception with its stack trace, so the caller sees the
            // failing insert and none of the later steps run.
            throw;
        }
        // This commits the last partial batch. When there are zero rows, or an exact multiple of
        // 10,000, the transaction is empty and the commit writes nothing.
        await productionPlanDetailTransaction.CommitAsync();
        await productionPlanDetailTransaction.DisposeAsync();
        Console.WriteLine($"Migrated {migratedProductionPlanDetailCount} production plan details.");
        Console.WriteLine("Migrating Planned Cane Volumes...");
        // Planned cane volumes are buffered and written without a transaction, so each upsert
        // commits on its own.
        var plannedCaneVolumes = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ID, HopDongID, XaID, TramID, LuongNhapKeHoach, NgayMia
        FROM tbl_LuongMiaKeHoach");
        int migratedPlannedCaneVolumeCount = 0;
        foreach (var plannedCaneVolume in plannedCaneVolumes)
        {
            // The contract key uses the two-stage check: absent from tbl_HopDong means a silent
            // null, while present there but missing from core.Contract means a logged null.
            int? contractId = ToNullableInt(plannedCaneVolume.HopDongID);
            if (contractId.HasValue && !sourceContractIds.Contains(contractId.Value))
            {
                contractId = null;
            }
            else if (contractId.HasValue && !validContractIds.Contains(contractId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "planning.PlannedCaneVolume", plannedCaneVolume.ID, "ContractId", contractId.Value, "Referenced core.Contract does not exist in target");
                contractId = null;
            }

            // The commune key uses the same two-stage check as in the plan details.
            int? communeId = ToNullableInt(plannedCaneVolume.XaID);
            if (communeId.HasValue && !sourceCommuneIds.Contains(communeId.Value))
            {
                communeId = null;
            }
            else if (communeId.HasValue && !validCommuneIds.Contains(communeId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "planning.PlannedCaneVolume", plannedCaneVolume.ID, "CommuneId", communeId.Value, "Referenced ref.Commune does not exist in target");
                communeId = null;
            }

            // Field stations have no source set, so every station id missing from ref.FieldStation
            // is logged, whatever the source holds.
            int? fieldStationId = ToNullableInt(plannedCaneVolume.TramID);
            if (fieldStationId.HasValue && !validFieldStationIds.Contains(fieldStationId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "planning.PlannedCaneVolume", plannedCaneVolume.ID, "FieldStationId", fieldStationId.Value, "Referenced ref.FieldStation does not exist in target");
                fieldStationId = null;
            }

            // LuongNhapKeHoach goes through ToNullableInt, so PlannedIntakeQuantity is sent as
            // int?. NgayMia passes through as read for CaneDate.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO planning.PlannedCaneVolume
                (Id, ContractId, CommuneId, FieldStationId, PlannedIntakeQuantity, CaneDate, Status, CreatedBy)
              VALUES
                (@Id, @ContractId, @CommuneId, @FieldStationId, @PlannedIntakeQuantity, @CaneDate, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                ContractId = EXCLUDED.ContractId,
                CommuneId = EXCLUDED.CommuneId,
                FieldStationId = EXCLUDED.FieldStationId,
                PlannedIntakeQuantity = EXCLUDED.PlannedIntakeQuantity,
                CaneDate = EXCLUDED.CaneDate,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = plannedCaneVolume.ID, ContractId = contractId, CommuneId = communeId, FieldStationId = fieldStationId, PlannedIntakeQuantity = ToNullableInt(plannedCaneVolume.LuongNhapKeHoach), CaneDate = plannedCaneVolume.NgayMia, Status = 1 });
            migratedPlannedCaneVolumeCount++;
        }
        Console.WriteLine($"Migrated {migratedPlannedCaneVolumeCount} planned cane volume rows.");
        Console.WriteLine("Migrating Cane Days...");
        // Ids for tbl_NgayMia come from ROW_NUMBER ordered by NgayMia and then MaCan, so an id
        // names a position in that order rather than a stored row. For example, rows sorted as
        // (day A, scale 1), (day A, scale 2), (day B, scale 1) get ids 1, 2 and 3. If a row that
        // sorts first is added to the source, a rerun shifts every id by one and the upsert
        // rewrites target rows to the new positions.
        var caneDays = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ROW_NUMBER() OVER (ORDER BY NgayMia, MaCan) AS Id, NgayMia, MaCan
        FROM tbl_NgayMia");
        int migratedCaneDayCount = 0;
        foreach (var caneDay in caneDays)
        {
            // ROW_NUMBER returns bigint in SQL Server, so Id goes through ToNullableLong, and ??
            // 0L supplies a non-nullable long if that conversion yields null. MaCan is sent as
            // int? ScaleCode.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO planning.CaneDay
                (Id, CaneDate, ScaleCode, Status, CreatedBy)
              VALUES
                (@Id, @CaneDate, @ScaleCode, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                CaneDate = EXCLUDED.CaneDate,
                ScaleCode = EXCLUDED.ScaleCode,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = ToNullableLong(caneDay.Id) ?? 0L, CaneDate = caneDay.NgayMia, ScaleCode = ToNullableInt(caneDay.MaCan), Status = 1 });
            migratedCaneDayCount++;
        }
        Console.WriteLine($"Migrated {migratedCaneDayCount} cane day rows.");
        Console.WriteLine("Migrating Village Yield Forecasts...");
        // Village yield forecasts check both the village key and the season key with the
        // source-then-target pattern.
        var villageYieldForecasts = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ID, NgayThucHien, NangSuatDuKien, ThonID, VuTrongID
        FROM tbl_ThonNangSuatDuKienApDung");
        int migratedVillageYieldForecastCount = 0;
        foreach (var villageYieldForecast in villageYieldForecasts)
        {
            // VillageId absent from tbl_Thon is nulled silently; one present there but missing
            // from ref.Village is logged and then nulled.
            int? villageId = ToNullableInt(villageYieldForecast.ThonID);
            if (villageId.HasValue && !sourceVillageIds.Contains(villageId.Value))
            {
                villageId = null;
            }
            else if (villageId.HasValue && !validVillageIds.Contains(villageId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "planning.VillageYieldForecast", villageYieldForecast.ID, "VillageId", villageId.Value, "Referenced ref.Village does not exist in target");
                villageId = null;
            }

            // The season key uses the same two-stage check, against tbl_VuTrong and then
            // ref.Season.
            int? seasonId = ToNullableInt(villageYieldForecast.VuTrongID);
            if (seasonId.HasValue && !sourceSeasonIds.Contains(seasonId.Value))
            {
                seasonId = null;
            }
            else if (seasonId.HasValue && !validSeasonIds.Contains(seasonId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "planning.VillageYieldForecast", villageYieldForecast.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                seasonId = null;
            }

            // NgayThucHien and NangSuatDuKien pass through unchanged as EffectiveDate and
            // ExpectedYield.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO planning.VillageYieldForecast
                (Id, EffectiveDate, ExpectedYield, VillageId, SeasonId, Status, CreatedBy)
              VALUES
                (@Id, @EffectiveDate, @ExpectedYield, @VillageId, @SeasonId, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                EffectiveDate = EXCLUDED.EffectiveDate,
                ExpectedYield = EXCLUDED.ExpectedYield,
                VillageId = EXCLUDED.VillageId,
                SeasonId = EXCLUDED.SeasonId,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = villageYieldForecast.ID, EffectiveDate = villageYieldForecast.NgayThucHien, ExpectedYield = villageYieldForecast.NangSuatDuKien, VillageId = villageId, SeasonId = seasonId, Status = 1 });
            migratedVillageYieldForecastCount++;
        }
        Console.WriteLine($"Migrated {migratedVillageYieldForecastCount} village yield forecasts.");
        Console.WriteLine("Migrating KCS Cane Conditions...");
        // KCS cane conditions keep their source Id and must be written before
        // validKcsCaneConditionIds is read further down. Name takes Ten as is, with no fallback
        // name as in the planning lookups. TrangThai goes into StatusText, while Status is set to
        // 1.
        var kcsCaneConditions = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT Id, Ten, TrangThai
        FROM KCS_TinhTrangMia");
        int migratedKcsCaneConditionCount = 0;
        foreach (var kcsCaneCondition in kcsCaneConditions)
        {
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO quality.KcsCaneCondition
                (Id, Name, StatusText, Status, CreatedBy)
              VALUES
                (@Id, @Name, @StatusText, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Name = EXCLUDED.Name,
                StatusText = EXCLUDED.StatusText,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = kcsCaneCondition.Id, Name = kcsCaneCondition.Ten, StatusText = kcsCaneCondition.TrangThai, Status = 1 });
            migratedKcsCaneConditionCount++;
        }
        Console.WriteLine($"Migrated {migratedKcsCaneConditionCount} KCS cane conditions.");
        Console.WriteLine("Migrating Brix Conversion rows...");
        // Brix rows also get ROW_NUMBER ids, ordered by Brix and then g, so each id is a sorted
        // position and shifts if the source rows change.
        var brixConversions = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ROW_NUMBER() OVER (ORDER BY Brix, g) AS Id, Brix, g
        FROM tbl_Brix_g_CCS");
        int migratedBrixConversionCount = 0;
        foreach (var brixConversion in brixConversions)
        {
            // The column g is stored as SpecificGravity. Id is read as int here, unlike the long
            // used for cane days, and falls back to 0 if the conversion yields null.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO quality.BrixConversion
                (Id, Brix, SpecificGravity, Status, CreatedBy)
              VALUES
                (@Id, @Brix, @SpecificGravity, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Brix = EXCLUDED.Brix,
                SpecificGravity = EXCLUDED.SpecificGravity,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = ToNullableInt(brixConversion.Id) ?? 0, Brix = brixConversion.Brix, SpecificGravity = brixConversion.g, Status = 1 });
            migratedBrixConversionCount++;
        }
        Console.WriteLine($"Migrated {migratedBrixConversionCount} Brix conversion rows.");
        Console.WriteLine("Migrating CCS Ratio rows...");
        // CCS ratio rows keep their source ID, and CCSTu, CCSDen and RaTio are copied unchanged
        // into CcsFrom, CcsTo and Ratio.
        var ccsRatios = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ID, CCSTu, CCSDen, RaTio
        FROM tbl_RaTioCCS");
        int migratedCcsRatioCount = 0;
        foreach (var ccsRatio in ccsRatios)
        {
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO quality.CcsRatio
                (Id, CcsFrom, CcsTo, Ratio, Status, CreatedBy)
              VALUES
                (@Id, @CcsFrom, @CcsTo, @Ratio, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                CcsFrom = EXCLUDED.CcsFrom,
                CcsTo = EXCLUDED.CcsTo,
                Ratio = EXCLUDED.Ratio,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = ccsRatio.ID, CcsFrom = ccsRatio.CCSTu, CcsTo = ccsRatio.CCSDen, Ratio = ccsRatio.RaTio, Status = 1 });
            migratedCcsRatioCount++;
        }
        Console.WriteLine($"Migrated {migratedCcsRatioCount} CCS ratio rows.");
        Console.WriteLine("Migrating Cane Trash Ratio Config...");
        // Config rows carry no key of their own, so ids come from ROW_NUMBER over TyLe, HeSo,
        // HeSoPL and TrongLuongKeo. A source row that sorts earlier renumbers every row after it.
        var caneTrashRatioConfigs = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ROW_NUMBER() OVER (ORDER BY TyLe, HeSo, HeSoPL, TrongLuongKeo) AS Id, TyLe, HeSo, HeSoPL, TrongLuongKeo, CanhBaoEpBai, K, MC, TGLayMau, TGXuLyMau, TGXuongMau, CCSCao, CCSThap, OngDo, ReSetTTC, TrongLuongXeMia, KhuyetTTC, ThoiGianToiThieu
        FROM tbl_TyLeMiaXo");
        int migratedCaneTrashRatioConfigCount = 0;
        foreach (var caneTrashRatioConfig in caneTrashRatioConfigs)
        {
            // CanhBaoEpBai and ReSetTTC become true only when they convert to 1. Trailer and truck
            // weights, K, MC, tube number and minimum duration go to int? through ToNullableInt,
            // and the other columns pass through as read.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO quality.CaneTrashRatioConfig
                (Id, TrashRatio, Coefficient, ClassificationCoefficient, TrailerWeight, IsCrushingYardAlertEnabled, KValue, McValue, SampleCollectionTime, SampleProcessingTime, SampleDropTime, HighCcs, LowCcs, TubeNo, IsTtcReset, CaneTruckWeight, MissingTtcReason, MinimumDurationMinutes, Status, CreatedBy)
              VALUES
                (@Id, @TrashRatio, @Coefficient, @ClassificationCoefficient, @TrailerWeight, @IsCrushingYardAlertEnabled, @KValue, @McValue, @SampleCollectionTime, @SampleProcessingTime, @SampleDropTime, @HighCcs, @LowCcs, @TubeNo, @IsTtcReset, @CaneTruckWeight, @MissingTtcReason, @MinimumDurationMinutes, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                TrashRatio = EXCLUDED.TrashRatio,
                Coefficient = EXCLUDED.Coefficient,
                ClassificationCoefficient = EXCLUDED.ClassificationCoefficient,
                TrailerWeight = EXCLUDED.TrailerWeight,
                IsCrushingYardAlertEnabled = EXCLUDED.IsCrushingYardAlertEnabled,
                KValue = EXCLUDED.KValue,
                McValue = EXCLUDED.McValue,
                SampleCollectionTime = EXCLUDED.SampleCollectionTime,
                SampleProcessingTime = EXCLUDED.SampleProcessingTime,
                SampleDropTime = EXCLUDED.SampleDropTime,
                HighCcs = EXCLUDED.HighCcs,
                LowCcs = EXCLUDED.LowCcs,
                TubeNo = EXCLUDED.TubeNo,
                IsTtcReset = EXCLUDED.IsTtcReset,
                CaneTruckWeight = EXCLUDED.CaneTruckWeight,
                MissingTtcReason = EXCLUDED.MissingTtcReason,
                MinimumDurationMinutes = EXCLUDED.MinimumDurationMinutes,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = ToNullableInt(caneTrashRatioConfig.Id) ?? 0, TrashRatio = caneTrashRatioConfig.TyLe, Coefficient = caneTrashRatioConfig.HeSo, ClassificationCoefficient = caneTrashRatioConfig.HeSoPL, TrailerWeight = ToNullableInt(caneTrashRatioConfig.TrongLuongKeo), IsCrushingYardAlertEnabled = ToNullableInt((object)caneTrashRatioConfig.CanhBaoEpBai) == 1, KValue = ToNullableInt(caneTrashRatioConfig.K), McValue = ToNullableInt(caneTrashRatioConfig.MC), SampleCollectionTime = caneTrashRatioConfig.TGLayMau, SampleProcessingTime = caneTrashRatioConfig.TGXuLyMau, SampleDropTime = caneTrashRatioConfig.TGXuongMau, HighCcs = caneTrashRatioConfig.CCSCao, LowCcs = caneTrashRatioConfig.CCSThap, TubeNo = ToNullableInt(caneTrashRatioConfig.OngDo), IsTtcReset = ToNullableInt((object)caneTrashRatioConfig.ReSetTTC) == 1, CaneTruckWeight = ToNullableInt(caneTrashRatioConfig.TrongLuongXeMia), MissingTtcReason = caneTrashRatioConfig.KhuyetTTC, MinimumDurationMinutes = ToNullableInt(caneTrashRatioConfig.ThoiGianToiThieu), Status = 1 });
            migratedCaneTrashRatioConfigCount++;
        }
        Console.WriteLine($"Migrated {migratedCaneTrashRatioConfigCount} cane trash ratio config rows.");
        Console.WriteLine("Migrating CCS Analyses...");
        // CCS analyses are streamed with buffered: false and ORDER BY ID, like the plan details,
        // and written in 10,000-row transactions. The same rule holds: the open reader keeps
        // mssqlConnection busy until the loop ends.
        var ccsAnalyses = mssqlConnection.Query(@"
        SELECT ID, IDMia, MaSoPhanTichCCS, SoThe, XoMia, Pol, Brix, AP, gBrix, Purity, HSDC, CCS, C, Gio_Pol, Gio_Brix, NgayGioXuongMau, NgayGioCCS, NguoiPhanTich, CachLy, PolRead, GocDo, VuTrongID, NgayGioLayMau, NgayGioKetThucLayMau, UserID, TrangThai, Orginal, MiaEpDau, NgayGioGiuLaiCCS, NgayGioDuyetCCS, NgayGioThongBaoCCS, PolA, PolP, PolCCS, BrixCCS
        FROM tbl_CCS
        ORDER BY ID", buffered: false);
        int migratedCcsAnalysisCount = 0;
        const int ccsAnalysisBatchSize = 10000;
        int pendingCcsAnalysisBatchCount = 0;
        // This transaction is replaced after each commit, and the catch block below disposes
        // whichever one is open at the time of a failure.
        NpgsqlTransaction ccsAnalysisTransaction = await pgsqlConnection.BeginTransactionAsync();
        try
        {
            foreach (var ccsAnalysis in ccsAnalyses)
            {
                // The intake key uses the two-stage check: an id absent from tbl_NhapMia is nulled
                // silently, while one present there but missing from core.SugarCaneIntake is
                // logged and nulled.
                int? sugarCaneIntakeId = ToNullableInt(ccsAnalysis.IDMia);
                if (sugarCaneIntakeId.HasValue && !sourceSugarCaneIntakeIds.Contains(sugarCaneIntakeId.Value))
                {
                    sugarCaneIntakeId = null;
                }
                else if (sugarCaneIntakeId.HasValue && !validSugarCaneIntakeIds.Contains(sugarCaneIntakeId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "quality.CcsAnalysis", ccsAnalysis.ID, "SugarCaneIntakeId", sugarCaneIntakeId.Value, "Referenced core.SugarCaneIntake does not exist in target");
                    sugarCaneIntakeId = null;
                }

                // Season has no source-set stage here, so every id missing from ref.Season is
                // logged, even when tbl_VuTrong lacks it too; the plan details skip those
                // silently.
                int? seasonId = ToNullableInt(ccsAnalysis.VuTrongID);
                if (seasonId.HasValue && !validSeasonIds.Contains(seasonId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "quality.CcsAnalysis", ccsAnalysis.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                    seasonId = null;
                }

                // ToNullableLong widens the id to long for the insert, while the target id sets on
                // this method are read as int.
                await pgsqlConnection.ExecuteAsync(@"INSERT INTO quality.CcsAnalysis
                    (Id, SugarCaneIntakeId, AnalysisCode, CardNo, TrashRatio, Pol, Brix, Ap, GBrix, Purity, Hsdc, Ccs, CValue, PolMeasuredAt, BrixMeasuredAt, SampleDroppedAt, CcsCalculatedAt, AnalystName, IsolationLevel, PolRead, AngleCode, SeasonId, SampleCollectedAt, SampleCollectionCompletedAt, LegacyUserId, LegacyStatus, OriginalBlob, IsFirstPress, HeldAt, ApprovedAt, NotifiedAt, PolA, PolP, PaymentCcs, PaymentBrix, Status, CreatedBy)
                  VALUES
                    (@Id, @SugarCaneIntakeId, @AnalysisCode, @CardNo, @TrashRatio, @Pol, @Brix, @Ap, @GBrix, @Purity, @Hsdc, @Ccs, @CValue, @PolMeasuredAt, @BrixMeasuredAt, @SampleDroppedAt, @CcsCalculatedAt, @AnalystName, @IsolationLevel, @PolRead, @AngleCode, @SeasonId, @SampleCollectedAt, @SampleCollectionCompletedAt, @LegacyUserId, @LegacyStatus, @OriginalBlob, @IsFirstPress, @HeldAt, @ApprovedAt, @NotifiedAt, @PolA, @PolP, @PaymentCcs, @PaymentBrix, @Status, 'DataMigrator-v1')
                  ON CONFLICT (Id) DO UPDATE SET
                    SugarCaneIntakeId = EXCLUDED.SugarCaneIntakeId,
                    AnalysisCode = EXCLUDED.AnalysisCode,
                    CardNo = EXCLUDED.CardNo,
                    TrashRatio = EXCLUDED.TrashRatio,
                    Pol = EXCLUDED.Pol,
                    Brix = EXCLUDED.Brix,
                    Ap = EXCLUDED.Ap,
                    GBrix = EXCLUDED.GBrix,
                    Purity = EXCLUDED.Purity,
                    Hsdc = EXCLUDED.Hsdc,
                    Ccs = EXCLUDED.Ccs,
                    CValue = EXCLUDED.CValue,
                    PolMeasuredAt = EXCLUDED.PolMeasuredAt,
                    BrixMeasuredAt = EXCLUDED.BrixMeasuredAt,
                    SampleDroppedAt = EXCLUDED.SampleDroppedAt,
                    CcsCalculatedAt = EXCLUDED.CcsCalculatedAt,
                    AnalystName = EXCLUDED.AnalystName,
                    IsolationLevel = EXCLUDED.IsolationLevel,
                    PolRead = EXCLUDED.PolRead,
                    AngleCode = EXCLUDED.AngleCode,
                    SeasonId = EXCLUDED.SeasonId,
                    SampleCollectedAt = EXCLUDED.SampleCollectedAt,
                    SampleCollectionCompletedAt = EXCLUDED.SampleCollectionCompletedAt,
                    LegacyUserId = EXCLUDED.LegacyUserId,
                    LegacyStatus = EXCLUDED.LegacyStatus,
                    OriginalBlob = EXCLUDED.OriginalBlob,
                    IsFirstPress = EXCLUDED.IsFirstPress,
                    HeldAt = EXCLUDED.HeldAt,
                    ApprovedAt = EXCLUDED.ApprovedAt,
                    NotifiedAt = EXCLUDED.NotifiedAt,
                    PolA = EXCLUDED.PolA,
                    PolP = EXCLUDED.PolP,
                    PaymentCcs = EXCLUDED.PaymentCcs,
                    PaymentBrix = EXCLUDED.PaymentBrix,
                    Status = EXCLUDED.Status,
                    UpdatedAt = NOW(),
                    UpdatedBy = 'DataMigrator-v1';", new { Id = ToNullableLong(ccsAnalysis.ID) ?? 0L, SugarCaneIntakeId = sugarCaneIntakeId, AnalysisCode = ccsAnalysis.MaSoPhanTichCCS, CardNo = ccsAnalysis.SoThe, TrashRatio = ccsAnalysis.XoMia, Pol = ccsAnalysis.Pol, Brix = ccsAnalysis.Brix, Ap = ccsAnalysis.AP, GBrix = ccsAnalysis.gBrix, Purity = ccsAnalysis.Purity, Hsdc = ccsAnalysis.HSDC, Ccs = ccsAnalysis.CCS, CValue = ccsAnalysis.C, PolMeasuredAt = ccsAnalysis.Gio_Pol, BrixMeasuredAt = ccsAnalysis.Gio_Brix, SampleDroppedAt = ccsAnalysis.NgayGioXuongMau, CcsCalculatedAt = ccsAnalysis.NgayGioCCS, AnalystName = ccsAnalysis.NguoiPhanTich, IsolationLevel = ToNullableInt(ccsAnalysis.CachLy), PolRead = ccsAnalysis.PolRead, AngleCode = ccsAnalysis.GocDo, SeasonId = seasonId, SampleCollectedAt = ccsAnalysis.NgayGioLayMau, SampleCollectionCompletedAt = ccsAnalysis.NgayGioKetThucLayMau, LegacyUserId = ToNullableInt(ccsAnalysis.UserID), LegacyStatus = ToNullableInt(ccsAnalysis.TrangThai), OriginalBlob = ccsAnalysis.Orginal, IsFirstPress = ToNullableInt((object)ccsAnalysis.MiaEpDau) == 1, HeldAt = ccsAnalysis.NgayGioGiuLaiCCS, ApprovedAt = ccsAnalysis.NgayGioDuyetCCS, NotifiedAt = ccsAnalysis.NgayGioThongBaoCCS, PolA = ccsAnalysis.PolA, PolP = ccsAnalysis.PolP, PaymentCcs = ccsAnalysis.PolCCS, PaymentBrix = ccsAnalysis.BrixCCS, Status = 1 }, ccsAnalysisTransaction);
                migratedCcsAnalysisCount++;
                pendingCcsAnalysisBatchCount++;

                // Progress prints every 10,000 rows, on the same rows where the batch commits.
                if (migratedCcsAnalysisCount % ccsAnalysisBatchSize == 0)
                {
                    Console.WriteLine($"  CCS analysis progress: {migratedCcsAnalysisCount:N0} rows migrated...");
                }

                // The transaction commits and restarts at 10,000 pending rows. If a later batch
                // fails, the earlier batches stay committed, and a rerun upserts them again.
                if (pendingCcsAnalysisBatchCount >= ccsAnalysisBatchSize)
                {
                    await ccsAnalysisTransaction.CommitAsync();
                    await ccsAnalysisTransaction.DisposeAsync();
                    ccsAnalysisTransaction = await pgsqlConnection.BeginTransactionAsync();
                    pendingCcsAnalysisBatchCount = 0;
                }
            }
        }
        catch
        {
            // Disposing the uncommitted transaction rolls back the open batch and frees the
            // connection before the error goes on.
            await ccsAnalysisTransaction.DisposeAsync();
            throw;
        }
        // This commits the rows left after the last full batch, and may be an empty transaction.
        await ccsAnalysisTransaction.CommitAsync();
        await ccsAnalysisTransaction.DisposeAsync();
        Console.WriteLine($"Migrated {migratedCcsAnalysisCount} CCS analyses.");
        Console.WriteLine("Migrating KCS Acceptances...");
        // KCS acceptances are buffered, and each upsert commits on its own. They must be written
        // before validKcsAcceptanceIds is read below.
        var kcsAcceptances = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ID, tbl_NhapMia_ID, MaSo, NgayQuaCan, TramID, BienSoXe, TapChatGoc, TapChatDieuChinh, TrongLuongMiaXoi, TrongLuongMiaSach, CaNhap, GiongMiaID, TinhTrang, ThoiGianChay, MiaEp, MaSoLuuBai, SoLuongBanh, NguoiNhapID, ThoiGianNhap, TrangThaiEp
        FROM KCS_NghiemThuMia");
        int migratedKcsAcceptanceCount = 0;
        foreach (var kcsAcceptance in kcsAcceptances)
        {
            // Unlike the CCS step, there is no source-set check here, so every intake missing from
            // the target is logged.
            int? sugarCaneIntakeId = ToNullableInt(kcsAcceptance.tbl_NhapMia_ID);
            if (sugarCaneIntakeId.HasValue && !validSugarCaneIntakeIds.Contains(sugarCaneIntakeId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "quality.KcsAcceptance", kcsAcceptance.ID, "SugarCaneIntakeId", sugarCaneIntakeId.Value, "Referenced core.SugarCaneIntake does not exist in target");
                sugarCaneIntakeId = null;
            }

            // The field station key is checked against the target only, and each miss is logged.
            int? fieldStationId = ToNullableInt(kcsAcceptance.TramID);
            if (fieldStationId.HasValue && !validFieldStationIds.Contains(fieldStationId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "quality.KcsAcceptance", kcsAcceptance.ID, "FieldStationId", fieldStationId.Value, "Referenced ref.FieldStation does not exist in target");
                fieldStationId = null;
            }

            // MiaEp becomes IsCrushed true only when it converts to 1. GiongMiaID, TinhTrang,
            // SoLuongBanh and NguoiNhapID are sent as int? with no reference check. The text,
            // weight and time columns pass through as read.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO quality.KcsAcceptance
                (Id, SugarCaneIntakeId, Code, WeighedAt, FieldStationId, VehicleNumber, RawImpurity, AdjustedImpurity, TrashWeight, CleanCaneWeight, IntakeShift, LegacySeedVarietyId, LegacyConditionId, BurnedAt, IsCrushed, YardCode, BaleCount, LegacyEnteredByUserId, EnteredAt, CrushingStatus, Status, CreatedBy)
              VALUES
                (@Id, @SugarCaneIntakeId, @Code, @WeighedAt, @FieldStationId, @VehicleNumber, @RawImpurity, @AdjustedImpurity, @TrashWeight, @CleanCaneWeight, @IntakeShift, @LegacySeedVarietyId, @LegacyConditionId, @BurnedAt, @IsCrushed, @YardCode, @BaleCount, @LegacyEnteredByUserId, @EnteredAt, @CrushingStatus, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                SugarCaneIntakeId = EXCLUDED.SugarCaneIntakeId,
                Code = EXCLUDED.Code,
                WeighedAt = EXCLUDED.WeighedAt,
                FieldStationId = EXCLUDED.FieldStationId,
                VehicleNumber = EXCLUDED.VehicleNumber,
                RawImpurity = EXCLUDED.RawImpurity,
                AdjustedImpurity = EXCLUDED.AdjustedImpurity,
                TrashWeight = EXCLUDED.TrashWeight,
                CleanCaneWeight = EXCLUDED.CleanCaneWeight,
                IntakeShift = EXCLUDED.IntakeShift,
                LegacySeedVarietyId = EXCLUDED.LegacySeedVarietyId,
                LegacyConditionId = EXCLUDED.LegacyConditionId,
                BurnedAt = EXCLUDED.BurnedAt,
                IsCrushed = EXCLUDED.IsCrushed,
                YardCode = EXCLUDED.YardCode,
                BaleCount = EXCLUDED.BaleCount,
                LegacyEnteredByUserId = EXCLUDED.LegacyEnteredByUserId,
                EnteredAt = EXCLUDED.EnteredAt,
                CrushingStatus = EXCLUDED.CrushingStatus,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = kcsAcceptance.ID, SugarCaneIntakeId = sugarCaneIntakeId, Code = kcsAcceptance.MaSo, WeighedAt = kcsAcceptance.NgayQuaCan, FieldStationId = fieldStationId, VehicleNumber = kcsAcceptance.BienSoXe, RawImpurity = kcsAcceptance.TapChatGoc, AdjustedImpurity = kcsAcceptance.TapChatDieuChinh, TrashWeight = kcsAcceptance.TrongLuongMiaXoi, CleanCaneWeight = kcsAcceptance.TrongLuongMiaSach, IntakeShift = kcsAcceptance.CaNhap, LegacySeedVarietyId = ToNullableInt(kcsAcceptance.GiongMiaID), LegacyConditionId = ToNullableInt(kcsAcceptance.TinhTrang), BurnedAt = kcsAcceptance.ThoiGianChay, IsCrushed = ToNullableInt((object)kcsAcceptance.MiaEp) == 1, YardCode = kcsAcceptance.MaSoLuuBai, BaleCount = ToNullableInt(kcsAcceptance.SoLuongBanh), LegacyEnteredByUserId = ToNullableInt(kcsAcceptance.NguoiNhapID), EnteredAt = kcsAcceptance.ThoiGianNhap, CrushingStatus = kcsAcceptance.TrangThaiEp, Status = 1 });
            migratedKcsAcceptanceCount++;
        }
        Console.WriteLine($"Migrated {migratedKcsAcceptanceCount} KCS acceptance rows.");
        // This set is read after the acceptance upserts, so crushing rows can point at acceptances
        // written just above.
        HashSet<int> validKcsAcceptanceIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM quality.KcsAcceptance")).ToHashSet();
        // KCS cane conditions were written earlier in this method, so reading this set now
        // includes them.
        HashSet<int> validKcsCaneConditionIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM quality.KcsCaneCondition")).ToHashSet();
        Console.WriteLine("Migrating KCS Crushing rows...");
        // Crushing rows check three keys, against target sets only: acceptance, cane condition and
        // field station. Every miss is logged and nulled.
        var kcsCrushings = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ID, KCS_NghiemThuMia_ID, TinhTrangMiaEpID, ThoiGianEp, CaEp, NhanVienXuongMiaID, CreatedDate, TapChatGoc, TapChatDieuChinh, ThoiGianNhap, TrangThaiMiaEp, CaNhap, MaSo, NgayQuaCan, TramID, BienSoXe
        FROM KCS_EpMia");
        int migratedKcsCrushingCount = 0;
        foreach (var kcsCrushing in kcsCrushings)
        {
            // Every KCS_NghiemThuMia row was upserted above with its own ID, so an acceptance id
            // reported here is also absent from that source table.
            int? kcsAcceptanceId = ToNullableInt(kcsCrushing.KCS_NghiemThuMia_ID);
            if (kcsAcceptanceId.HasValue && !validKcsAcceptanceIds.Contains(kcsAcceptanceId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "quality.KcsCrushing", kcsCrushing.ID, "KcsAcceptanceId", kcsAcceptanceId.Value, "Referenced quality.KcsAcceptance does not exist in target");
                kcsAcceptanceId = null;
            }

            // The cane condition key refers to quality.KcsCaneCondition rows, which hold at least
            // every KCS_TinhTrangMia row migrated above.
            int? caneConditionId = ToNullableInt(kcsCrushing.TinhTrangMiaEpID);
            if (caneConditionId.HasValue && !validKcsCaneConditionIds.Contains(caneConditionId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "quality.KcsCrushing", kcsCrushing.ID, "CaneConditionId", caneConditionId.Value, "Referenced quality.KcsCaneCondition does not exist in target");
                caneConditionId = null;
            }

            int? fieldStationId = ToNullableInt(kcsCrushing.TramID);
            if (fieldStationId.HasValue && !validFieldStationIds.Contains(fieldStationId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "quality.KcsCrushing", kcsCrushing.ID, "FieldStationId", fieldStationId.Value, "Referenced ref.FieldStation does not exist in target");
                fieldStationId = null;
            }

            // ID is passed as read. NhanVienXuongMiaID becomes an unchecked int? in
            // LegacyMillWorkerUserId, and the impurity, shift, code, date and vehicle columns pass
            // through unchanged.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO quality.KcsCrushing
                (Id, KcsAcceptanceId, CaneConditionId, CrushingAt, CrushingShift, LegacyMillWorkerUserId, CreatedDate, RawImpurity, AdjustedImpurity, EnteredAt, CaneStatusText, IntakeShift, Code, WeighedAt, FieldStationId, VehicleNumber, Status, CreatedBy)
              VALUES
                (@Id, @KcsAcceptanceId, @CaneConditionId, @CrushingAt, @CrushingShift, @LegacyMillWorkerUserId, @CreatedDate, @RawImpurity, @AdjustedImpurity, @EnteredAt, @CaneStatusText, @IntakeShift, @Code, @WeighedAt, @FieldStationId, @VehicleNumber, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                KcsAcceptanceId = EXCLUDED.KcsAcceptanceId,
                CaneConditionId = EXCLUDED.CaneConditionId,
                CrushingAt = EXCLUDED.CrushingAt,
                CrushingShift = EXCLUDED.CrushingShift,
                LegacyMillWorkerUserId = EXCLUDED.LegacyMillWorkerUserId,
                CreatedDate = EXCLUDED.CreatedDate,
                RawImpurity = EXCLUDED.RawImpurity,
                AdjustedImpurity = EXCLUDED.AdjustedImpurity,
                EnteredAt = EXCLUDED.EnteredAt,
                CaneStatusText = EXCLUDED.CaneStatusText,
                IntakeShift = EXCLUDED.IntakeShift,
                Code = EXCLUDED.Code,
                WeighedAt = EXCLUDED.WeighedAt,
                FieldStationId = EXCLUDED.FieldStationId,
                VehicleNumber = EXCLUDED.VehicleNumber,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = kcsCrushing.ID, KcsAcceptanceId = kcsAcceptanceId, CaneConditionId = caneConditionId, CrushingAt = kcsCrushing.ThoiGianEp, CrushingShift = kcsCrushing.CaEp, LegacyMillWorkerUserId = ToNullableInt(kcsCrushing.NhanVienXuongMiaID), CreatedDate = kcsCrushing.CreatedDate, RawImpurity = kcsCrushing.TapChatGoc, AdjustedImpurity = kcsCrushing.TapChatDieuChinh, EnteredAt = kcsCrushing.ThoiGianNhap, CaneStatusText = kcsCrushing.TrangThaiMiaEp, IntakeShift = kcsCrushing.CaNhap, Code = kcsCrushing.MaSo, WeighedAt = kcsCrushing.NgayQuaCan, FieldStationId = fieldStationId, VehicleNumber = kcsCrushing.BienSoXe, Status = 1 });
            migratedKcsCrushingCount++;
        }
        Console.WriteLine($"Migrated {migratedKcsCrushingCount} KCS crushing rows.");
        // This set is read after the crushing upserts, so an analysis result can reference any
        // crushing written above. An id missing from it is also absent from KCS_EpMia.
        HashSet<int> validKcsCrushingIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM quality.KcsCrushing")).ToHashSet();
        Console.WriteLine("Migrating KCS Analysis Results...");
        // Analysis results come last and are buffered; the crushing id is their only checked key.
        var kcsAnalysisResults = await mssqlConnection.QueryAsync<dynamic>(@"
        SELECT ID, KCS_EpMia_ID, Pol, Brix, Scale, PE, TC, F, CCS, NgayGioPhanTich, CaPhanTich, NguoiPhanTich
        FROM KCS_PhanTich");
        int migratedKcsAnalysisResultCount = 0;
        foreach (var kcsAnalysisResult in kcsAnalysisResults)
        {
            // Each crushing id missing from the target is logged and nulled, and the result row is
            // still written.
            int? kcsCrushingId = ToNullableInt(kcsAnalysisResult.KCS_EpMia_ID);
            if (kcsCrushingId.HasValue && !validKcsCrushingIds.Contains(kcsCrushingId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "quality.KcsAnalysisResult", kcsAnalysisResult.ID, "KcsCrushingId", kcsCrushingId.Value, "Referenced quality.KcsCrushing does not exist in target");
                kcsCrushingId = null;
            }

            // Scale is stored as ScaleCode, and NguoiPhanTich as an unchecked int?
            // LegacyAnalystUserId. PE, TC, F, CCS and the other measures pass through as read.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO quality.KcsAnalysisResult
                (Id, KcsCrushingId, Pol, Brix, ScaleCode, Pe, Tc, FValue, Ccs, AnalysedAt, AnalysisShift, LegacyAnalystUserId, Status, CreatedBy)
              VALUES
                (@Id, @KcsCrushingId, @Pol, @Brix, @ScaleCode, @Pe, @Tc, @FValue, @Ccs, @AnalysedAt, @AnalysisShift, @LegacyAnalystUserId, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                KcsCrushingId = EXCLUDED.KcsCrushingId,
                Pol = EXCLUDED.Pol,
                Brix = EXCLUDED.Brix,
                ScaleCode = EXCLUDED.ScaleCode,
                Pe = EXCLUDED.Pe,
                Tc = EXCLUDED.Tc,
                FValue = EXCLUDED.FValue,
                Ccs = EXCLUDED.Ccs,
                AnalysedAt = EXCLUDED.AnalysedAt,
                AnalysisShift = EXCLUDED.AnalysisShift,
                LegacyAnalystUserId = EXCLUDED.LegacyAnalystUserId,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';", new { Id = kcsAnalysisResult.ID, KcsCrushingId = kcsCrushingId, Pol = kcsAnalysisResult.Pol, Brix = kcsAnalysisResult.Brix, ScaleCode = kcsAnalysisResult.Scale, Pe = kcsAnalysisResult.PE, Tc = kcsAnalysisResult.TC, FValue = kcsAnalysisResult.F, Ccs = kcsAnalysisResult.CCS, AnalysedAt = kcsAnalysisResult.NgayGioPhanTich, AnalysisShift = kcsAnalysisResult.CaPhanTich, LegacyAnalystUserId = ToNullableInt(kcsAnalysisResult.NguoiPhanTich), Status = 1 });
            migratedKcsAnalysisResultCount++;
        }
        // After this count line the method returns, and every step's rows remain written in the
        // target.
        Console.WriteLine($"Migrated {migratedKcsAnalysisResultCount} KCS analysis result rows.");
    }
}
