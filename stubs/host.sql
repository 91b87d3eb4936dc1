CREATE TABLE SignupTemplates (Language VARCHAR(50), TemplateName VARCHAR(100), Subject VARCHAR(255), Body TEXT)
