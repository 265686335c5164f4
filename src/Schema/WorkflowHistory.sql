-- The history database of submitted workflows. A submit date is kept as the text that a DateTime
-- parameter gives ("yyyy-MM-dd HH:mm:ss.FFFFFFF"), so it is found again to the tick and compares
-- in date order.

CREATE TABLE Information (key TEXT PRIMARY KEY, value TEXT);

CREATE TABLE WorkflowHistory (submit_date TEXT PRIMARY KEY, workflow_name TEXT, workflow_path TEXT,
    display_name TEXT, short_name TEXT, delete_workflow_job TEXT);
