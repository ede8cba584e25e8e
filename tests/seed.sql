-- Test data: loaded into the kravmaga database by test.sh before the tests run.
SET FOREIGN_KEY_CHECKS = 0;
DELETE FROM km_countries; DELETE FROM km_country_data; DELETE FROM km_centers; DELETE FROM km_instructors; DELETE FROM km_managers;
DELETE FROM km_students; DELETE FROM km_levels; DELETE FROM km_test_statuses; DELETE FROM km_tests; DELETE FROM km_test_data;
DELETE FROM km_test_instructor; DELETE FROM km_test_levels; DELETE FROM km_test_level_data; DELETE FROM km_test_level_fails;
DELETE FROM km_test_level_fail_data; DELETE FROM km_test_student; DELETE FROM km_test_student_results; DELETE FROM km_file_upload;
DELETE FROM km_payment; DELETE FROM km_notification; DELETE FROM km_firebase_data; DELETE FROM km_groups; DELETE FROM km_group_students;
DELETE FROM km_attendance;
INSERT INTO km_countries (ID, LAND_ID, ABV, FILE_NAME) VALUES (1, 972, 'IL', 'il.png'), (2, 33, 'FR', 'fr.png');
INSERT INTO km_country_data (COUNTRY_ID, LANG, NAME) VALUES (1, 1, 'Israel'), (2, 1, 'France'), (1, 2, 'Israël');
INSERT INTO km_centers (ID, COUNTRY, NAME, ADDRESS) VALUES (1, 1, 'Tel Aviv', 'Dizengoff 1'), (2, 2, 'Paris', 'Rue de Rivoli 2');
INSERT INTO km_instructors (ID, F_NAME, L_NAME, EMAIL, COUNTRY, USERNAME, PASSWORD, OK_DOWNLOAD) VALUES
  (1, 'Avi', 'Cohen', 'avi@example.test', 1, 'inst1', 'pass1', 0), (2, 'Bea', 'Martin', 'bea@example.test', 2, 'inst2', 'pass2', 1),
  (3, 'Chen', 'Mor', 'chen@example.test', 1, 'inst3', 'pass3', 0);
UPDATE km_instructors SET DEFAULT_EMAIL = 'avi.default@example.test', IS_DEFAULT_EMAIL_ENABLE = 1 WHERE ID = 1;
INSERT INTO km_managers (ID, INST_ID, F_NAME, L_NAME, EMAIL, USERNAME, PASSWORD, COUNTRY, ROLE, IS_GIT) VALUES
  (101, 1, 'Dana', 'Levi', 'dana@example.test', 'mgr1', 'mpass1', 1, 3, 0), (102, 1, 'Ido', 'Bar', 'ido@example.test', 'mgr2', 'mpass2', 1, 1, 0);
INSERT INTO km_students (ID, F_NAME, L_NAME, EMAIL, COUNTRY, LEVEL, INSTRUCTOR_ID, DEFAULT_EMAIL) VALUES
  (1, 'Eli', 'Katz', 'eli@example.test', 1, 1, 1, 0), (2, 'Gal', 'Ron', 'gal@example.test', 1, 1, 1, 0);
INSERT INTO km_levels (ID, NAME, CODE, LVLORDER) VALUES (1, 'Yellow', 'Y', 1), (2, 'Orange', 'O', 2);
INSERT INTO km_test_statuses (ID, NAME, FILE_NAME) VALUES (1, 'New', 'new.png'), (2, 'Running', 'run.png'), (3, 'Done', 'done.png');
INSERT INTO km_tests (ID, NAME, DESCRIPTION, CENTER, UID, TEST_DATE, STATUS, IS_TEMP, PROTECTED) VALUES
  (1, 'Yellow template', 'Yellow belt', 0, 'T1', '2026-01-01', 1, 1, 0), (4, 'Black template', 'Protected', 0, 'T4', '2026-01-01', 1, 1, 1),
  (2, 'Yellow Tel Aviv', 'Yellow belt', 1, 'U2', '2026-11-01', 1, 0, 0), (3, 'Yellow Paris', 'Yellow belt', 2, 'U3', '2026-11-02', 1, 0, 0),
  (5, 'Old Tel Aviv', 'To archive', 1, 'U5', '2025-01-01', 3, 0, 0);
INSERT INTO km_test_data (TEST_ID, LANG, NAME, DESCRIPTION) VALUES (2, 1, 'Yellow Tel Aviv', 'Yellow belt');
INSERT INTO km_test_instructor (TEST_ID, CENTER, INSTRUCTOR_ID) VALUES (2, 1, 1), (3, 2, 2);
INSERT INTO km_test_levels (ID, TEST_ID, NAME, CODE, RATE, SORT) VALUES
  (11, 1, 'Kick', 'A1', 5, 1), (12, 1, 'Punch', 'A2', 12, 2), (21, 2, 'Kick', 'A1', 5, 1), (22, 2, 'Punch', 'A2', 12, 2);
INSERT INTO km_test_level_data (TEST_LEVEL_ID, LANG, NAME, DESCRIPTION) VALUES
  (11, 1, 'Kick', 'Front kick'), (12, 1, 'Punch', 'Straight punch'), (21, 1, 'Kick', 'Front kick'), (22, 1, 'Punch', 'Straight punch');
INSERT INTO km_test_level_fails (ID, TEST_LEVEL_ID, NAME, SORT) VALUES (111, 11, 'Low guard', 1), (112, 11, 'Wrong foot', 2), (211, 21, 'Low guard', 1), (221, 22, 'Elbow out', 1);
INSERT INTO km_test_level_fail_data (TEST_LEVEL_FAIL_ID, LANG, NAME) VALUES
  (111, 1, 'Low guard'), (112, 1, 'Wrong foot'), (112, 2, 'Mauvais pied'), (211, 1, 'Low guard'), (221, 1, 'Elbow out');
INSERT INTO km_test_student (ID, TEST_ID, STUDENT_ID, PRESENT, SHIRT_NUM, FAIL) VALUES (1, 2, 1, 1, 7, 0), (2, 2, 2, 1, 8, 1), (3, 3, 2, 0, 9, 0);
INSERT INTO km_test_student_results (TEST_ID, TEST_STUDENT_ID, TEST_LEVEL_ID, TEST_LEVEL_FAIL_ID, FREE_TEXT, PASSED, FAIL) VALUES
  (2, 1, 21, 211, 'Guard too low', 0, 0), (2, 1, 22, 221, '', 0, 0), (2, 2, 21, 0, '', 1, 0);
SET FOREIGN_KEY_CHECKS = 1;
