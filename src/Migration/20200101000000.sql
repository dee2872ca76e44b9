-- Mediatheque: initial local schema and seed data.
-- Run once by Entity/Migration.cs (SqlMigration) as one command text; the `migrations` table
-- is created by Migration.cs itself.
--
-- Typing rules, taken from how the entities read the columns back through System.Data.SQLite:
--  * `id` is TEXT (Entity.Create inserts a Guid string; seeds use short strings).
--  * Dates are TEXT, never DATE/DATETIME (those come back as DateTime and break ParseExact):
--    'yyyy-MM-dd' for start/end/return/reclaim/expected/exit/check/registering/reservation
--    dates and 'yyyy-MM-dd HH:mm:ss' for created_at, updated_at, date_update and sales.date.
--    '0001-01-01' in loanings.return_date means "not returned yet".
--  * Values read with a (long)/(Int64) cast or long.Parse are INTEGER (INT would come back as
--    Int32 and the cast would throw), NOT NULL with a default when the cast has no null check.
--  * `delete` is INTEGER NOT NULL DEFAULT 0 (parsed with int.Parse; several INSERTs omit it).
--  * Amounts read back with a parse in the current culture are REAL; amounts whose only or
--    first reader parses the en-GB text that getObjectData writes are TEXT.
--  * `ws_id` (multi-site id) is on every table, `date_update` on every table.

-- ---------------------------------------------------------------------------------------
-- Settings, modes, sites
-- ---------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS `parameters` (
	`id` TEXT NOT NULL,
	`code` TEXT,
	`value` TEXT,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

CREATE TABLE IF NOT EXISTS `modes` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`code` TEXT,
	`payment_code` TEXT,
	`enabled` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

CREATE TABLE IF NOT EXISTS `sites` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`enabled` INTEGER NOT NULL DEFAULT 1,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- ---------------------------------------------------------------------------------------
-- Fixed lookup tables (looked up by id in the code, never synchronised)
-- ---------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS `statuses` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

CREATE TABLE IF NOT EXISTS `duration_types` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- mode_id is a modes.id ('1' media, '2' brico). Tag names become part of WPF element names
-- (ReferenceAdd/CopyAdd: "labelTag" + name), so they must not contain spaces or punctuation.
CREATE TABLE IF NOT EXISTS `tags` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`mode_id` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- ---------------------------------------------------------------------------------------
-- Rights, profiles, users
-- ---------------------------------------------------------------------------------------

-- rights.group_code points at group_rights.code (not id); an empty code falls back to 'OTHER'.
CREATE TABLE IF NOT EXISTS `group_rights` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`code` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

CREATE TABLE IF NOT EXISTS `rights` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`code` TEXT,
	`group_code` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- jallevia_id is read with an (Int64) cast (Profile.cs) and as a long by JalleviaSynchronizer.
CREATE TABLE IF NOT EXISTS `profiles` (
	`id` TEXT NOT NULL,
	`jallevia_id` INTEGER NOT NULL DEFAULT 0,
	`name` TEXT,
	`enabled` INTEGER NOT NULL DEFAULT 1,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- Profile.SaveRights inserts only (id, profile_id, right_id), hence the defaults.
CREATE TABLE IF NOT EXISTS `profile_rights` (
	`id` TEXT NOT NULL,
	`profile_id` TEXT,
	`right_id` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- The Jallevia sync inserts (id, jallevia_id, login, password, beneficiary_id, profile_id,
-- enabled) only, hence the defaults.
CREATE TABLE IF NOT EXISTS `users` (
	`id` TEXT NOT NULL,
	`jallevia_id` INTEGER NOT NULL DEFAULT 0,
	`login` TEXT,
	`password` TEXT,
	`profile_id` TEXT,
	`beneficiary_id` TEXT,
	`enabled` INTEGER NOT NULL DEFAULT 1,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- ---------------------------------------------------------------------------------------
-- Beneficiaries and their organisation
-- ---------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS `agencies` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

CREATE TABLE IF NOT EXISTS `services` (
	`id` TEXT NOT NULL,
	`agency_id` TEXT,
	`name` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- jallevia_id and wallet_id are read with (long) casts, check_number with long.Parse.
-- wallet_id -1 means "no wallet" (JalleviaSynchronizer). `bc` is also written as "BC" by the
-- multi-site sync (column names are case-insensitive).
CREATE TABLE IF NOT EXISTS `beneficiairies` (
	`id` TEXT NOT NULL,
	`jallevia_id` INTEGER NOT NULL DEFAULT 0,
	`matricule` TEXT,
	`firstname` TEXT,
	`lastname` TEXT,
	`private_email` TEXT,
	`exit_date` TEXT,
	`contract_type` TEXT,
	`deposit_check` INTEGER NOT NULL DEFAULT 0,
	`check_number` INTEGER NOT NULL DEFAULT 0,
	`check_date` TEXT,
	`wallet_id` INTEGER NOT NULL DEFAULT -1,
	`is_active` INTEGER NOT NULL DEFAULT 1,
	`agency_id` TEXT,
	`service_id` TEXT,
	`bc` TEXT,
	`first_address` TEXT,
	`second_address` TEXT,
	`zip_code` TEXT,
	`city` TEXT,
	`pro_phone` TEXT,
	`pro_fax` TEXT,
	`private_phone` TEXT,
	`private_mobile` TEXT,
	`pro_email` TEXT,
	`contact` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- ---------------------------------------------------------------------------------------
-- Catalogue
-- ---------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS `categories` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

CREATE TABLE IF NOT EXISTS `suppliers` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`corresponding` TEXT,
	`phone` TEXT,
	`enabled` INTEGER NOT NULL DEFAULT 1,
	`created_by` TEXT,
	`created_at` TEXT,
	`updated_by` TEXT,
	`updated_at` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- The six numeric settings are read with (long) casts (Medium.cs). penalty_amount is written
-- and parsed as en-GB text ("-1" = amount set per reference), so it stays TEXT.
-- duration_type_id / penalty_duration_type_id: duration_types.id ('4' = weekday cycle, where
-- start_day/end_day are DayOfWeek numbers, Sunday = 0).
CREATE TABLE IF NOT EXISTS `mediums` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`code` TEXT,
	`enabled` INTEGER NOT NULL DEFAULT 1,
	`duration_type_id` TEXT,
	`duration` INTEGER NOT NULL DEFAULT 0,
	`start_day` INTEGER NOT NULL DEFAULT 0,
	`end_day` INTEGER NOT NULL DEFAULT 0,
	`max_loaning` INTEGER NOT NULL DEFAULT 0,
	`max_late` INTEGER NOT NULL DEFAULT 0,
	`penalty_duration_type_id` TEXT,
	`penalty_amount` TEXT NOT NULL DEFAULT '0',
	`accounting_code` INTEGER NOT NULL DEFAULT 0,
	`created_by` TEXT,
	`created_at` TEXT,
	`updated_by` TEXT,
	`updated_at` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- price: written en-GB, parsed in the current culture -> REAL. deposit_check_amount is
-- parsed without a null check -> NOT NULL. type is "Location" or "Vente".
CREATE TABLE IF NOT EXISTS `references` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`description` TEXT,
	`reference` TEXT,
	`image` BLOB,
	`type` TEXT,
	`price` REAL NOT NULL DEFAULT 0,
	`deposit_check_amount` REAL NOT NULL DEFAULT 0,
	`check_enabled` INTEGER NOT NULL DEFAULT 0,
	`medium_id` TEXT,
	`category_id` TEXT,
	`linked_reference_id` TEXT,
	`supplier_id` TEXT,
	`created_by` TEXT,
	`created_at` TEXT,
	`updated_by` TEXT,
	`updated_at` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- Reference.CreateTag inserts (id, reference_id, tag_id, value, date_update) only.
CREATE TABLE IF NOT EXISTS `reference_tags` (
	`id` TEXT NOT NULL,
	`reference_id` TEXT,
	`tag_id` TEXT,
	`value` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

CREATE TABLE IF NOT EXISTS `references_prices` (
	`id` TEXT NOT NULL,
	`reference_id` TEXT,
	`duration_type` TEXT,
	`amount` REAL NOT NULL DEFAULT 0,
	`created_by` TEXT,
	`created_at` TEXT,
	`updated_by` TEXT,
	`updated_at` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

CREATE TABLE IF NOT EXISTS `ratings` (
	`id` TEXT NOT NULL,
	`value` INTEGER NOT NULL DEFAULT 0,
	`reference_id` TEXT,
	`beneficiary_id` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- status_id: statuses.id ('1' available, '2' on loan, '3' unavailable, '4' sold). `state` is
-- always written NULL by Copy.getObjectData.
CREATE TABLE IF NOT EXISTS `copies` (
	`id` TEXT NOT NULL,
	`reference_id` TEXT,
	`bar_code` TEXT,
	`site_id` TEXT,
	`status_id` TEXT,
	`state` TEXT,
	`created_by` TEXT,
	`created_at` TEXT,
	`updated_by` TEXT,
	`updated_at` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- ---------------------------------------------------------------------------------------
-- Loans, sales, reservations and money
-- ---------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS `reasons_delay` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`code_reason` TEXT,
	`enabled` INTEGER NOT NULL DEFAULT 1,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

CREATE TABLE IF NOT EXISTS `reasons_free` (
	`id` TEXT NOT NULL,
	`name` TEXT,
	`code_reason` TEXT,
	`enabled` INTEGER NOT NULL DEFAULT 1,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- duration_number is read with an (Int64) cast. duration_price is written as en-GB text and
-- parsed en-GB by Loaning(id) (the loader parses it in the current culture). reservation_id is
-- read by Reservation.GetPriorities and the multi-site sync; Loaning itself never writes it.
CREATE TABLE IF NOT EXISTS `loanings` (
	`id` TEXT NOT NULL,
	`unique_number` TEXT,
	`group_id` TEXT,
	`beneficiary_id` TEXT,
	`copy_id` TEXT,
	`reservation_id` TEXT,
	`start_date` TEXT,
	`end_date` TEXT,
	`reclaim_date` TEXT,
	`expected_return_date` TEXT,
	`return_date` TEXT DEFAULT '0001-01-01',
	`duration_number` INTEGER NOT NULL DEFAULT 0,
	`duration_price` TEXT NOT NULL DEFAULT '0',
	`deposit_check_amount` REAL,
	`comment` TEXT,
	`delay_reason_id` TEXT,
	`delay_comment` TEXT,
	`free_reason_id` TEXT,
	`return_comment` TEXT,
	`created_by` TEXT,
	`created_at` TEXT,
	`updated_by` TEXT,
	`updated_at` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- number is read with a (long) cast.
CREATE TABLE IF NOT EXISTS `loaning_checks` (
	`id` TEXT NOT NULL,
	`loaning_id` TEXT,
	`number` INTEGER NOT NULL DEFAULT 0,
	`returned` INTEGER NOT NULL DEFAULT 0,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- date is 'yyyy-MM-dd HH:mm:ss'. price: written en-GB, parsed in the current culture by both
-- readers -> REAL. quantity is parsed with Int32.Parse.
CREATE TABLE IF NOT EXISTS `sales` (
	`id` TEXT NOT NULL,
	`unique_number` TEXT,
	`group_id` TEXT,
	`beneficiary_id` TEXT,
	`copy_id` TEXT,
	`date` TEXT,
	`price` REAL NOT NULL DEFAULT 0,
	`quantity` INTEGER NOT NULL DEFAULT 1,
	`comment` TEXT,
	`created_by` TEXT,
	`created_at` TEXT,
	`updated_by` TEXT,
	`updated_at` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- status is 'waiting', 'confirmed' or 'cancelled'. price is written en-GB and parsed en-GB by
-- Reservation(id) -> TEXT; deposit_check_amount is written en-GB and parsed in the current
-- culture -> REAL. reference_ws_id is part of Reservation.getObjectData's local column set.
CREATE TABLE IF NOT EXISTS `reservations` (
	`id` TEXT NOT NULL,
	`unique_number` TEXT,
	`group_id` TEXT,
	`beneficiary_id` TEXT,
	`reference_id` TEXT,
	`reference_ws_id` TEXT,
	`status` TEXT,
	`start_date` TEXT,
	`end_date` TEXT,
	`reclaim_date` TEXT,
	`return_date` TEXT,
	`reservation_date` TEXT,
	`price` TEXT NOT NULL DEFAULT '0',
	`deposit_check_amount` REAL,
	`quantity` INTEGER NOT NULL DEFAULT 1,
	`comment` TEXT,
	`free_reason_id` TEXT,
	`created_by` TEXT,
	`created_at` TEXT,
	`updated_by` TEXT,
	`updated_at` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- out_id is a loanings.id or reservations.id depending on operation_type. duration_number is
-- what Operation reads (int.Parse); `number` is the name the multi-site sync writes.
-- deleted_by is set by LogicalDelete.
CREATE TABLE IF NOT EXISTS `operations` (
	`id` TEXT NOT NULL,
	`out_id` TEXT,
	`operation_type` TEXT,
	`duration_type` TEXT,
	`duration_number` INTEGER NOT NULL DEFAULT 0,
	`number` INTEGER,
	`duration_amount` REAL NOT NULL DEFAULT 0,
	`deleted_by` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- Payment.GetAll filters on deleted_by IS NULL. `entity` is read by the Payment(id)
-- constructor and the loader and written by getObjectData; entity_label is read by none.
-- registering_date is 'yyyy-MM-dd'.
CREATE TABLE IF NOT EXISTS `payments` (
	`id` TEXT NOT NULL,
	`beneficiary_id` TEXT,
	`payment_type` TEXT,
	`payment_method` TEXT,
	`entity` TEXT,
	`entity_label` TEXT,
	`entity_group_id` TEXT,
	`amount` REAL NOT NULL DEFAULT 0,
	`cheque_number` TEXT,
	`cheque_tenant` TEXT,
	`cheque_fiscal_residence` TEXT,
	`cheque_deposit_slip` TEXT,
	`registered` INTEGER NOT NULL DEFAULT 0,
	`registering_date` TEXT,
	`comment` TEXT,
	`created_by` TEXT,
	`created_at` TEXT,
	`updated_by` TEXT,
	`updated_at` TEXT,
	`deleted_by` TEXT,
	`delete` INTEGER NOT NULL DEFAULT 0,
	`ws_id` TEXT,
	`date_update` TEXT,
	PRIMARY KEY(`id`)
);

-- =======================================================================================
-- Seed data. INSERT OR IGNORE keeps the script re-runnable: Migration.cs records the file
-- only after it succeeds, so a run that failed half-way is replayed at the next start.
-- =======================================================================================

-- Settings read by code (CurrentSession, GeneralManager, ConnectionSQL, ConnectionSQLMultiSite,
-- SiteSynchronizer). The connection settings are Base64 values, empty until the installer
-- (GeneralManager, while firstStart = '1') fills them.
INSERT OR IGNORE INTO `parameters` (`id`, `code`, `value`) VALUES
	('1', 'date_update', '1970-01-01 00:00:00'),
	('2', 'deposit_check', '0'),
	('3', 'max_loaning', '3'),
	('4', 'max_late', '1'),
	('5', 'site', '1'),
	('6', 'url', ''),
	('7', 'multipost', '0'),
	('8', 'force_beneficiairies_sync', '0'),
	('9', 'wallet_accounting_code', '511000'),
	('10', 'beneficiairy_accounting_code', '411000'),
	('11', 'free_loaning', '1'),
	('12', 'ws_environment_id', ''),
	('13', 'loanings_calling_again_number_hours', '24'),
	('14', 'reloaning_period_days_number', '0'),
	('15', 'alert_beneficiary_wallet', '0'),
	('16', 'firstStart', '1'),
	('17', 'jalleviaServeur', ''),
	('18', 'jalleviaPort', ''),
	('19', 'jalleviaDatabase', ''),
	('20', 'jalleviaUID', ''),
	('21', 'jalleviaPassword', ''),
	('22', 'Serveur', ''),
	('23', 'Port', ''),
	('24', 'Database', ''),
	('25', 'UID', ''),
	('26', 'Password', ''),
	('27', 'last_date_update', '1970-01-01 00:00:00');

-- Enable one mode only: with both enabled, brico wins in most windows but media wins in
-- ImportCopies, and ReferenceAdd's barcode lookup lists brico tags yet looks up the media ones.
INSERT OR IGNORE INTO `modes` (`id`, `name`, `code`, `payment_code`, `enabled`) VALUES
	('1', 'Médiathèque', 'media', 'media', 1),
	('2', 'Bricothèque', 'brico', 'brico', 0);

INSERT OR IGNORE INTO `sites` (`id`, `name`, `enabled`, `delete`, `date_update`) VALUES
	('1', 'Site principal', 1, 0, '2020-01-01 00:00:00');

INSERT OR IGNORE INTO `statuses` (`id`, `name`) VALUES
	('1', 'Disponible'),
	('2', 'En location'),
	('3', 'Indisponible'),
	('4', 'Vendu');

-- Ids are fixed by the code: '1' days, '2' weeks (x7), '3' months (x30), '4' weekday cycle,
-- whose name must be exactly 'Cycle(s)' (MediumAdd/MediumModif compare the name).
INSERT OR IGNORE INTO `duration_types` (`id`, `name`) VALUES
	('1', 'Jour(s)'),
	('2', 'Semaine(s)'),
	('3', 'Mois'),
	('4', 'Cycle(s)');

-- Ids fixed by the code: '1' author and '3' publisher (Tag.cs), '4' brand (CopyList).
INSERT OR IGNORE INTO `tags` (`id`, `name`, `mode_id`, `delete`, `date_update`) VALUES
	('1', 'Auteur', '1', 0, '2020-01-01 00:00:00'),
	('3', 'Éditeur', '1', 0, '2020-01-01 00:00:00'),
	('4', 'Marque', '2', 0, '2020-01-01 00:00:00');

-- isAuthorized(code) accepts a right whose own code or whose group's code equals `code`.
-- CATEGORY and MEDIUM receive the per-category / per-medium rights the code creates;
-- OTHER is the fallback group of a right without group_code.
INSERT OR IGNORE INTO `group_rights` (`id`, `name`, `code`, `delete`, `date_update`) VALUES
	('1', 'Articles', 'COPY', 0, '2020-01-01 00:00:00'),
	('2', 'Listes', 'LIST', 0, '2020-01-01 00:00:00'),
	('3', 'Locations, ventes et retours', 'LOANING', 0, '2020-01-01 00:00:00'),
	('4', 'Paramètres', 'PARAMETER', 0, '2020-01-01 00:00:00'),
	('5', 'Statistiques', 'STATISTIC', 0, '2020-01-01 00:00:00'),
	('6', 'Catégories', 'CATEGORY', 0, '2020-01-01 00:00:00'),
	('7', 'Supports', 'MEDIUM', 0, '2020-01-01 00:00:00'),
	('8', 'Autres', 'OTHER', 0, '2020-01-01 00:00:00');

INSERT OR IGNORE INTO `rights` (`id`, `name`, `code`, `group_code`, `delete`, `date_update`) VALUES
	('1', 'Accès aux articles', 'COPY', 'COPY', 0, '2020-01-01 00:00:00'),
	('2', 'Créer un exemplaire', 'COPY_CREATECOPY', 'COPY', 0, '2020-01-01 00:00:00'),
	('3', 'Créer une référence', 'COPY_CREATEREF', 'COPY', 0, '2020-01-01 00:00:00'),
	('4', 'Supprimer un article', 'COPY_DELETE', 'COPY', 0, '2020-01-01 00:00:00'),
	('5', 'Modifier un article', 'COPY_MODIFY', 'COPY', 0, '2020-01-01 00:00:00'),
	('6', 'Liste des bénéficiaires', 'LIST_BENEFICIARIES', 'LIST', 0, '2020-01-01 00:00:00'),
	('7', 'Liste des locations', 'LIST_LOANINGS', 'LIST', 0, '2020-01-01 00:00:00'),
	('8', 'Liste des ventes', 'LIST_SELL', 'LIST', 0, '2020-01-01 00:00:00'),
	('9', 'Retours', 'LOANING_RETURN', 'LOANING', 0, '2020-01-01 00:00:00'),
	('10', 'Locations et ventes', 'LOANING_SELL', 'LOANING', 0, '2020-01-01 00:00:00'),
	('11', 'Réservations', 'RESERVATIONS', 'LOANING', 0, '2020-01-01 00:00:00'),
	('12', 'Paiements', 'PAYMENTS', 'LOANING', 0, '2020-01-01 00:00:00'),
	('13', 'Accès aux paramètres', 'PARAMETER', 'PARAMETER', 0, '2020-01-01 00:00:00'),
	('14', 'Paramètres : catégories', 'PARAMETER_CATEGORY', 'PARAMETER', 0, '2020-01-01 00:00:00'),
	('15', 'Paramètres : motifs de retard et de gratuité', 'PARAMETER_DELAY', 'PARAMETER', 0, '2020-01-01 00:00:00'),
	('16', 'Paramètres généraux', 'PARAMETER_GENERAL', 'PARAMETER', 0, '2020-01-01 00:00:00'),
	('17', 'Paramètres : droits des profils', 'PARAMETER_LAW', 'PARAMETER', 0, '2020-01-01 00:00:00'),
	('18', 'Paramètres : supports', 'PARAMETER_MEDIUM', 'PARAMETER', 0, '2020-01-01 00:00:00'),
	('19', 'Paramètres : références', 'PARAMETER_REFERENCE', 'PARAMETER', 0, '2020-01-01 00:00:00'),
	('20', 'Paramètres : sites', 'PARAMETER_SITE', 'PARAMETER', 0, '2020-01-01 00:00:00'),
	('21', 'Paramètres : synchronisation', 'PARAMETER_SYNCRONIZE', 'PARAMETER', 0, '2020-01-01 00:00:00'),
	('22', 'Accès aux statistiques', 'STATISTIC', 'STATISTIC', 0, '2020-01-01 00:00:00'),
	('23', 'Statistiques : sorties du jour', 'STATISTIC_EXITSDAY', 'STATISTIC', 0, '2020-01-01 00:00:00'),
	('24', 'Statistiques : locations par bénéficiaire', 'STATISTIC_LOANINGS_BENEFICIARY', 'STATISTIC', 0, '2020-01-01 00:00:00'),
	('25', 'Statistiques : références les plus et les moins louées', 'STATISTIC_REFERENCE', 'STATISTIC', 0, '2020-01-01 00:00:00'),
	('26', 'Statistiques : retours du jour', 'STATISTIC_RETURNSDAY', 'STATISTIC', 0, '2020-01-01 00:00:00');

-- jallevia_id 0: not linked to a Jallevia profile.
INSERT OR IGNORE INTO `profiles` (`id`, `jallevia_id`, `name`, `enabled`, `delete`, `date_update`) VALUES
	('1', 0, 'Administrateur', 1, 0, '2020-01-01 00:00:00');

INSERT OR IGNORE INTO `profile_rights` (`id`, `profile_id`, `right_id`, `delete`, `date_update`) VALUES
	('1', '1', '1', 0, '2020-01-01 00:00:00'),
	('2', '1', '2', 0, '2020-01-01 00:00:00'),
	('3', '1', '3', 0, '2020-01-01 00:00:00'),
	('4', '1', '4', 0, '2020-01-01 00:00:00'),
	('5', '1', '5', 0, '2020-01-01 00:00:00'),
	('6', '1', '6', 0, '2020-01-01 00:00:00'),
	('7', '1', '7', 0, '2020-01-01 00:00:00'),
	('8', '1', '8', 0, '2020-01-01 00:00:00'),
	('9', '1', '9', 0, '2020-01-01 00:00:00'),
	('10', '1', '10', 0, '2020-01-01 00:00:00'),
	('11', '1', '11', 0, '2020-01-01 00:00:00'),
	('12', '1', '12', 0, '2020-01-01 00:00:00'),
	('13', '1', '13', 0, '2020-01-01 00:00:00'),
	('14', '1', '14', 0, '2020-01-01 00:00:00'),
	('15', '1', '15', 0, '2020-01-01 00:00:00'),
	('16', '1', '16', 0, '2020-01-01 00:00:00'),
	('17', '1', '17', 0, '2020-01-01 00:00:00'),
	('18', '1', '18', 0, '2020-01-01 00:00:00'),
	('19', '1', '19', 0, '2020-01-01 00:00:00'),
	('20', '1', '20', 0, '2020-01-01 00:00:00'),
	('21', '1', '21', 0, '2020-01-01 00:00:00'),
	('22', '1', '22', 0, '2020-01-01 00:00:00'),
	('23', '1', '23', 0, '2020-01-01 00:00:00'),
	('24', '1', '24', 0, '2020-01-01 00:00:00'),
	('25', '1', '25', 0, '2020-01-01 00:00:00'),
	('26', '1', '26', 0, '2020-01-01 00:00:00');

-- The administrator's own beneficiary row (created_by/updated_by of everything it records).
-- jallevia_id 0 and wallet_id -1: not linked to Jallevia, no wallet.
INSERT OR IGNORE INTO `beneficiairies` (`id`, `jallevia_id`, `matricule`, `firstname`, `lastname`, `private_email`, `exit_date`, `contract_type`, `deposit_check`, `check_number`, `check_date`, `wallet_id`, `is_active`, `delete`, `date_update`) VALUES
	('1', 0, 'ADMIN', 'Admin', 'ADMINISTRATEUR', '', '0001-01-01', '', 0, 0, '0001-01-01', -1, 1, 0, '2020-01-01 00:00:00');

-- Passwords are stored and compared as plain text (see User.cs / JalleviaSynchronizer).
INSERT OR IGNORE INTO `users` (`id`, `jallevia_id`, `login`, `password`, `profile_id`, `beneficiary_id`, `enabled`, `delete`, `date_update`) VALUES
	('1', 0, 'admin', 'admin', '1', '1', 1, 0, '2020-01-01 00:00:00');
