-- The workflow job database: the template a workflow is made from (Information to WorkflowDefaults),
-- the data files of its current form (DataSources, DataFiles) or of the older form (SourceFiles,
-- ResultsFiles, ResultsFileExtensions), and the instance and runs that the workflow writes.
-- Booleans are INTEGER 0 or 1; statuses are ExecutionStatus names.

CREATE TABLE Information (key TEXT PRIMARY KEY, value TEXT);

CREATE TABLE WorkflowConfiguration (config_id TEXT PRIMARY KEY, workflow_type TEXT, default_priority INTEGER,
    allow_progressbar INTEGER, allow_viewresults INTEGER);

-- Job "1" starts a workflow; a success, failure or cancel link of "0" ends it.
CREATE TABLE JobConstants (job_id TEXT PRIMARY KEY, job_name TEXT, job_type TEXT, description TEXT,
    executable_name TEXT, default_param_file TEXT, job_order INTEGER, success_job_id TEXT,
    failure_job_id TEXT, cancel_job_id TEXT, delete_workflow_job_id TEXT, num_steps INTEGER,
    steps_per_source_file INTEGER, rate REAL);

CREATE TABLE PreWorkflowJobConstants (job_id TEXT PRIMARY KEY, job_name TEXT, job_type TEXT,
    executable_name TEXT, default_param_file TEXT, delete_workflow_job_id TEXT);

CREATE TABLE SupportFiles (key TEXT, value TEXT);

CREATE TABLE Parameters (key TEXT, value TEXT);

CREATE TABLE WorkflowDefaults (key TEXT, value TEXT);

-- A data source's datasource_id in DataFiles is its 0-based position in rowid order.
CREATE TABLE DataSources (column_name TEXT PRIMARY KEY, datasource_type TEXT, extension TEXT,
    optional INTEGER, display_index INTEGER, display_name TEXT, display_path INTEGER, lock_source INTEGER,
    copy_to_local INTEGER, primary_source INTEGER, primary_results INTEGER, path_option INTEGER,
    related_column_name TEXT, analysis TEXT);

CREATE TABLE DataFiles (row INTEGER, datasource_id INTEGER, file_name TEXT);

CREATE TABLE SourceFiles (file_name TEXT);

CREATE TABLE ResultsFiles (file_name TEXT);

CREATE TABLE ResultsFileExtensions (extension TEXT, description TEXT);

CREATE TABLE WorkflowInstance (workflow_instance_id TEXT PRIMARY KEY, workflow_name TEXT,
    calling_app_name TEXT, calling_app_id TEXT);

CREATE TABLE JobInstances (job_id TEXT PRIMARY KEY REFERENCES JobConstants (job_id),
    executable_name TEXT, param_file TEXT);

CREATE TABLE WorkflowRuns (workflow_id TEXT PRIMARY KEY, display_name TEXT, priority INTEGER,
    status TEXT, status_text TEXT);

CREATE TABLE JobRuns (workflow_id TEXT REFERENCES WorkflowRuns (workflow_id),
    job_id TEXT REFERENCES JobConstants (job_id), job_order INTEGER, status TEXT, status_text TEXT,
    allow_resume INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (workflow_id, job_id));
