-- The tables and columns that MainWorker reads and writes, in database ucdatabase.

-- property '147': sending on (above 0) or off; '148': retry count; '149': interval in minutes.
CREATE TABLE limitrestriction (
    property   text,
    limitation integer
);

-- The first row is the SMTP server. user_password is stored as Hlp.DecryptPassword reads it.
-- connect_type: 0 none, 1 auto, 2 SSL, 3 TLS.
CREATE TABLE email_smtp_server (
    server_address       text,
    server_port_number   integer,
    user_id              text,
    user_password        text,
    use_spa              integer DEFAULT 0,
    connect_type         integer DEFAULT 0,
    return_email_address text
);

CREATE TABLE userinf (
    user_key       serial PRIMARY KEY,
    user_id        text,
    first_name     text,
    email_address1 text
);

-- kind 1: new account. current_state: 0 not sent, 1 sending, 2 sent, 3 send failed.
CREATE TABLE email_sendresult (
    result_key      serial PRIMARY KEY,
    kind            integer,
    client_key      integer,
    number_of_trial integer DEFAULT 0,
    current_state   integer DEFAULT 0
);

-- The first row is the new-account template; %userID% and %userName% in its body are replaced.
CREATE TABLE email_useradded (
    email_title   text,
    email_content text
);
